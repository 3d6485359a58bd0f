/*
 * Mutable session holding two tokens, empty by default, and a user that stays null until set.
 */
namespace BrariNia.Models;

public class Session
{
    public string Token { get; set; } = string.Empty;
    public string LoginToken { get; set; } = string.Empty;
    public User? User { get; set; }
}
