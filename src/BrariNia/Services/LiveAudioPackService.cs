/*
 * GetCatalogAsync fetches the catalog and, on success, regroups each industry's products by voice.
 * DownloadAndPrepareAsync then takes one voice pack and reuses the cached file when its size and
 * hash still match. Otherwise it downloads to a .part file, verifies it, and moves it into place.
 * The returned handle points at the cache directory and the single audio file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrariNia.Models;

namespace BrariNia.Services;

/// <summary>视频号实时音频的成品音色：音频包的键，也是保存在注册表里的音色值。</summary>
public static class LiveAudioPack
{
    public const string MaleVoice = "male";
    public const string FemaleVoice = "female";
}

/// <summary>
/// 视频号实时音频包：从后台读取行业 / 商品目录（键带 ":male" / ":female" 的条目归为同一商品的两种音色），
/// 下载音频包（进度 0–72 % 为下载，72–100 % 为本地校验），核对大小与 SHA-256 后缓存在 %APPDATA%\BrariNia 下。
/// </summary>
public sealed class LiveAudioPackService(ApiService api)
{
    /// <summary>
    /// Lives under the per-user roaming application data folder; each pack gets its own subfolder.
    /// </summary>
    private static readonly string CacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrariNia", "live-audio-cache");

    public async Task<VideohaoAudioCatalogResult> GetCatalogAsync(string token, CancellationToken cancellationToken)
    {
        var result = await api.GetVideohaoAudioCatalogAsync(token, cancellationToken);
        if (result.Success)
            GroupVoicePacks(result);
        return result;
    }

    public async Task<LiveAudioPackHandle> DownloadAndPrepareAsync(
        string industryKey, VideohaoAudioProduct pack, string token, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // The folder name hashes the industry key, pack key and version joined by newlines, so a
        // new version lands in a fresh folder; only the first 32 hex characters are used.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(industryKey + "\n" + pack.Key + "\n" + pack.Version)));
        var directory = Path.Combine(CacheRoot, id[..32]);
        // The extension comes from the download URL with any query string removed; for example,
        // …/a.m4a?sig=1 gives audio.m4a.
        var file = Path.Combine(directory, "audio" + Path.GetExtension(pack.DownloadUrl.Split('?')[0]));
        Directory.CreateDirectory(directory);
        // A cached file is re-checked on every call, and a mismatch falls through to a fresh
        // download.
        if (!File.Exists(file) || !await MatchesAsync(file, pack, cancellationToken))
        {
            var part = file + ".part";
            // Download progress is scaled by 0.72, so a downloader reporting 0–100 maps to 0–72.
            await api.DownloadVideohaoAudioAsync(pack.DownloadUrl, token, part, new Progress<double>(value => progress.Report(value * 0.72)), cancellationToken);
            progress.Report(72);
            // The partial file is verified before the move, so a bad download never replaces the
            // cached file; VerifyAsync deletes it and throws.
            await VerifyAsync(part, pack, cancellationToken);
            // Overwrite is on, so a mismatched file already at the final path is replaced.
            File.Move(part, file, true);
        }
        progress.Report(100);
        return new LiveAudioPackHandle
        {
            IndustryKey = industryKey,
            ProductKey = pack.Key,
            Version = pack.Version,
            CacheDirectory = directory,
            AudioFiles = [file],
            DurationSeconds = pack.DurationSeconds
        };
    }

    /// <summary>把每个行业里键带音色后缀的条目并成一个商品（键去掉后缀），条目本身成为它的音色包；不带后缀的条目两种音色都用它。</summary>
    internal static void GroupVoicePacks(VideohaoAudioCatalogResult catalog)
    {
        foreach (var industry in catalog.Industries)
        {
            var products = new List<VideohaoAudioProduct>();
            foreach (var item in industry.Products)
            {
                // The female suffix is checked first; a key with neither suffix leaves voice null.
                var voice = item.Key.EndsWith(":" + LiveAudioPack.FemaleVoice, StringComparison.Ordinal) ? LiveAudioPack.FemaleVoice
                    : item.Key.EndsWith(":" + LiveAudioPack.MaleVoice, StringComparison.Ordinal) ? LiveAudioPack.MaleVoice
                    : null;
                // Strips the colon and suffix, e.g. "shoes:female" becomes "shoes".
                var key = voice is null ? item.Key : item.Key[..^(voice.Length + 1)];
                var product = products.FirstOrDefault(x => x.Key == key);
                if (product is null)
                    products.Add(product = new VideohaoAudioProduct { Key = key, Name = item.Name });
                if (voice is not null)
                    product.VoicePacks[voice] = item;
                else
                {
                    product.VoicePacks.TryAdd(LiveAudioPack.MaleVoice, item);
                    product.VoicePacks.TryAdd(LiveAudioPack.FemaleVoice, item);
                }
            }
            // Replaces the industry's list with the grouped products, in first-seen order.
            industry.Products = products;
        }
    }

    /// <summary>文件大小或 SHA-256 与目录不符时删掉文件并报错。</summary>
    internal static async Task VerifyAsync(string path, VideohaoAudioProduct pack, CancellationToken cancellationToken)
    {
        if (await MatchesAsync(path, pack, cancellationToken))
            return;
        File.Delete(path);
        throw new InvalidDataException("音频校验失败，请重新下载");
    }

    private static async Task<bool> MatchesAsync(string path, VideohaoAudioProduct pack, CancellationToken cancellationToken)
    {
        // A FileSize of 0 or less skips the size check; a size mismatch fails before any hashing.
        if (pack.FileSize > 0 && new FileInfo(path).Length != pack.FileSize)
            return false;
        // A blank Sha256 means the size check alone decides.
        if (string.IsNullOrWhiteSpace(pack.Sha256))
            return true;
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Compared as hex, ignoring letter case and any spaces around the catalog value.
        return Convert.ToHexString(hash).Equals(pack.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
