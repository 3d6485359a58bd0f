namespace BrariNia.ViewModels
{
    /// <summary>导航项。</summary>
    public record NavItem(
        string Id,
        string Icon,
        string Label,
        bool RequiresSvip = false,
        string? IconPath = null,
        double IconScale = 1.0);
}
