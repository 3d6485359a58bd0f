/*
 * Describes a cached audio pack by its keys, version, directory, file list and duration in
 * seconds; unset strings and the list default to empty, not null.
 */
namespace BrariNia.Models;

public sealed record LiveAudioPackHandle
{
    public string IndustryKey { get; init; } = string.Empty;
    public string ProductKey { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string CacheDirectory { get; init; } = string.Empty;
    public IReadOnlyList<string> AudioFiles { get; init; } = Array.Empty<string>();
    public int DurationSeconds { get; init; }
}
