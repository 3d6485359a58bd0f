using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariNia.Services;

public class UpdateInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("changelog")] public string Changelog { get; set; } = "";
    [JsonPropertyName("mandatory")]
    [JsonConverter(typeof(FlexibleBoolConverter))] public bool Mandatory { get; set; }
    [JsonPropertyName("fileSize")]
    [JsonConverter(typeof(FlexibleLongConverter))] public long FileSize { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public class UpdateCheckResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("update")] public UpdateInfo? Update { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}

public class UpdateDownloadProgress
{
    public double Percent { get; init; }
    public long BytesReceived { get; init; }
    public long? TotalBytes { get; init; }
    public double BytesPerSecond { get; init; }
    public string Status { get; init; } = "";

    public string Detail
    {
        get
        {
            var speed = BytesPerSecond > 0
                ? FormatBytes((long)BytesPerSecond) + "/s"
                : "";
            var size = TotalBytes is > 0
                ? $"{FormatBytes(BytesReceived)} / {FormatBytes(TotalBytes.Value)}"
                : BytesReceived > 0 ? FormatBytes(BytesReceived) : "";
            return string.IsNullOrWhiteSpace(speed) || string.IsNullOrWhiteSpace(size)
                ? speed + size
                : speed + " · " + size;
        }
    }

    private static string FormatBytes(long value)
    {
        string[] suffixes = ["B", "KiB", "MiB", "GiB"];
        double number = Math.Max(0, value);
        var i = 0;
        while (number >= 1024 && i < suffixes.Length - 1)
        {
            number /= 1024;
            i++;
        }
        return i == 0 ? $"{number:0} {suffixes[i]}" : $"{number:0.0} {suffixes[i]}";
    }
}
