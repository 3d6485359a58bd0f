/*
 * Describes the audio catalog read from JSON: a result holds industries, each industry holds
 * products, and a product may hold further products keyed by gender. The preview flags are not
 * read from JSON.
 */
using System.Text.Json.Serialization;

namespace BrariNia.Models;

public sealed class VideohaoAudioCatalogResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("industries")]
    public List<VideohaoAudioIndustry> Industries { get; set; } = new();

    [JsonIgnore]
    public bool IsPreview { get; set; }
}

public sealed class VideohaoAudioIndustry
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonPropertyName("products")]
    public List<VideohaoAudioProduct> Products { get; set; } = new();
}

public sealed class VideohaoAudioProduct
{
    /// <summary>
    /// Ordinal keys make gender lookups case-sensitive, and with no setter the dictionary can only
    /// be filled through the VoicePacks getter.
    /// </summary>
    private readonly Dictionary<string, VideohaoAudioProduct> _voicePacks = new(StringComparer.Ordinal);

    [JsonPropertyName("key")]
    public string Key { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonPropertyName("name")]
    public string Name { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonPropertyName("version")]
    public string Version { get; set; } = Localization.StringTable.EmptyFieldDefault();

    /// <summary>
    /// 本地/预览目录使用 snake_case；服务端介绍 API 使用 camelCase，两者均接受。
    /// </summary>
    [JsonPropertyName("duration_seconds")]
    public int DurationSeconds { get; set; }

    /// <summary>
    /// Both JSON names write the same property, so whichever appears later in a document wins, and
    /// serializing writes the value under both names.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public int DurationSecondsCamel
    {
        get => DurationSeconds;
        set => DurationSeconds = value;
    }

    [JsonPropertyName("file_size")]
    public long FileSize { get; set; }

    [JsonPropertyName("fileSize")]
    public long FileSizeCamel
    {
        get => FileSize;
        set => FileSize = value;
    }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = Localization.StringTable.EmptyFieldDefault();

    [JsonIgnore]
    public bool IsPreviewOnly { get; set; }

    [JsonIgnore]
    public Dictionary<string, VideohaoAudioProduct> VoicePacks => _voicePacks;

    /// <summary>
    /// Returns null when no pack is stored under that gender.
    /// </summary>
    public VideohaoAudioProduct? GetVoicePack(string gender) =>
        _voicePacks.TryGetValue(gender, out var product) ? product : null;

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrlCamel
    {
        get => DownloadUrl;
        set
        {
            // Blank or null camelCase values are skipped so they cannot erase a download_url
            // already read; unlike the other pairs, this one is not last-wins for empty input.
            if (!string.IsNullOrWhiteSpace(value))
            {
                DownloadUrl = value;
            }
        }
    }

    [JsonIgnore]
    public string DisplayName => Name;

    public override string ToString() => Name;
}
