using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace App.Audio;

internal sealed unsafe partial class AudioProcessor
{
    internal enum Option
    {
        Value0,
        Value1
    }

    /// <summary>
    /// 把当前音频授权租约交给原生核心校验；没有有效租约或核心拒绝时抛出，音频核心保持未授权。
    /// </summary>
    private static void BindNativePublisherLibrary()
    {
        // An expired lease is treated like a missing one. ExpiresAt is compared in Unix seconds.
        AudioLease lease = RecorderHolder.Current is { } current && current.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? current
            : throw new UnauthorizedAccessException(StringTable.AiLeaseMissing());
        byte[] json = Encoding.UTF8.GetBytes(lease.Payload);
        byte[] algorithm = Encoding.UTF8.GetBytes(StringTable.AiLeaseAlgorithm());
        // Hashes the library file in the application directory. A missing file throws from
        // ReadAllBytes.
        byte[] library = SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, LibraryName)));
        byte[] machine = SHA256.HashData(Encoding.UTF8.GetBytes(lease.DeviceId));
        byte[] expected = Convert.FromBase64String(lease.Signature);
        int result;
        // Only json and algorithm are passed with lengths. The two SHA-256 hashes are 32 bytes
        // each.
        fixed (byte* j = json) fixed (byte* a = algorithm) fixed (byte* l = library) fixed (byte* m = machine) fixed (byte* e = expected)
            result = NativeMethods.draderex_audio_authorize(j, json.Length, a, algorithm.Length, l, m, e);
        // Any result other than 1 is a rejection, and the code is appended to the message.
        if (result != 1) throw new UnauthorizedAccessException(StringTable.AiLeaseRejected() + result);
    }
}
