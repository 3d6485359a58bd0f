/*
 * Finds, fetches and launches client updates through the backend. CheckForUpdateAsync posts this
 * build's version and device id and returns the server's UpdateInfo only when its version is
 * newer. DownloadUpdateDetailedAsync streams that package to a temp folder while hashing and
 * reporting progress, then checks size and SHA-256. ApplyUpdate starts the installer and shuts the
 * app down. Each operation clears LastError first and sets it on failure instead of throwing, so
 * callers check for a null or false result and then read LastError.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariNia.Services;

/// <summary>检查、下载并启动客户端更新；失败原因写入 <see cref="LastError"/>。</summary>
public class UpdateService
{
    public const string CurrentVersion = "2.7.26";
    private readonly SettingsService _settings;
    private readonly HttpClient _http;

    public UpdateService(SettingsService settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
    }

    /// <summary>空表示上次操作成功（检查时即“已是最新版本”）。</summary>
    public string? LastError { get; private set; }

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        LastError = null;
        try
        {
            using var response = await _http.PostAsJsonAsync($"{_settings.Settings.ApiBase}/api/client/update/check",
                new { appType = "desktop", appVersion = CurrentVersion, deviceId = DeviceService.GetDeviceId() });
            // The body is parsed whatever the status code, so an error response that carries JSON
            // still supplies its error text. A non-JSON body throws and lands in the catch.
            var result = JsonSerializer.Deserialize<UpdateCheckResult>(await response.Content.ReadAsStringAsync());
            if (result is not { Success: true })
            {
                // The server's error text wins. Otherwise the status code is used, for example
                // "HTTP 500", which also happens when the body is JSON null.
                LastError = result?.Error ?? $"HTTP {(int)response.StatusCode}";
                return null;
            }
            // Strips spaces and a leading v/V, then compares as System.Version: "v2.8.0" becomes
            // 2.8.0 and is newer than 2.7.26, while "2.7.3" is older because the parts compare as
            // numbers. Equal, older or unparsable versions return null with LastError still null,
            // meaning up to date.
            return result.Update is { } update && Version.TryParse(update.Version.Trim().TrimStart('v', 'V'), out var remote)
                && remote > Version.Parse(CurrentVersion) ? update : null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }

    /// <summary>下载安装包并核对大小与 SHA-256；返回安装包路径，失败时删除文件并返回 null。</summary>
    public async Task<string?> DownloadUpdateDetailedAsync(UpdateInfo info, IProgress<UpdateDownloadProgress> progress)
    {
        LastError = null;
        string? path = null;
        try
        {
            // The added slash keeps the base's last path segment when DownloadUrl is relative. An
            // absolute DownloadUrl replaces the base entirely.
            var uri = new Uri(new Uri(_settings.Settings.BackendBase.TrimEnd('/') + "/"), info.DownloadUrl);
            var folder = Path.Combine(Path.GetTempPath(), "BrariNia", "updates");
            Directory.CreateDirectory(folder);
            var name = Path.GetFileName(uri.LocalPath);
            // The file takes the URL's last path segment as its name. A path ending in a slash
            // falls back to the versioned name, and File.Create below overwrites any earlier file
            // with that name.
            path = Path.Combine(folder, string.IsNullOrWhiteSpace(name) ? $"BrariNia-{info.Version}.exe" : name);

            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Content-Length is used first, then the declared FileSize if positive. If both are
            // missing the total stays null and Percent stays 0.
            var total = response.Content.Headers.ContentLength ?? (info.FileSize > 0 ? info.FileSize : null);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var clock = Stopwatch.StartNew();
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // Percent is capped at 99, so 100 is reported only after verification;
                    // 5,000,000 of 10,000,000 bytes gives 50. The 1 ms floor on elapsed time
                    // avoids dividing by zero on the first chunk.
                    progress.Report(new UpdateDownloadProgress
                    {
                        Percent = total is > 0 ? Math.Min(99.0, received * 100.0 / total.Value) : 0,
                        BytesReceived = received,
                        TotalBytes = total,
                        BytesPerSecond = received / Math.Max(clock.Elapsed.TotalSeconds, 0.001),
                        Status = "正在下载更新"
                    });
                }
            }
            // The size check is skipped when the server gave no positive FileSize.
            if (info.FileSize > 0 && received != info.FileSize)
                throw new InvalidDataException($"更新包大小不符（{received} / {info.FileSize}）");
            // ToHexString gives uppercase hex, so the case-insensitive comparison accepts
            // lowercase digests. A blank Sha256 skips the check.
            if (!string.IsNullOrWhiteSpace(info.Sha256) &&
                !Convert.ToHexString(hash.GetHashAndReset()).Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包 SHA-256 校验失败");
            progress.Report(new UpdateDownloadProgress { Percent = 100, BytesReceived = received, TotalBytes = received, Status = "下载完成" });
            return path;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Both streams are disposed before the catch runs, so the partial or rejected file can
            // be deleted. A failed delete is ignored, so LastError keeps the original message.
            if (path != null)
                try { File.Delete(path); } catch { }
            return null;
        }
    }

    /// <summary>启动安装包并退出程序，让安装包替换当前文件。</summary>
    public bool ApplyUpdate(string installerPath)
    {
        LastError = null;
        try
        {
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            // Shutdown is queued on the dispatcher, so this method returns true to its caller
            // first.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() => System.Windows.Application.Current.Shutdown());
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }
}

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

    /// <summary>
    /// Joins speed and size with " · " only when both are present. For example, 1536 B/s with 5 MiB
    /// of 10 MiB gives "1.5 KiB/s · 5.0 MiB / 10.0 MiB". The final report has zero speed and shows
    /// only the size.
    /// </summary>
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

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or has reached GiB. So 1536 gives "1.5 KiB",
    /// 500 gives "500 B" with no decimals, and negative values clamp to 0.
    /// </summary>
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
