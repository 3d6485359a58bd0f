/*
 * Computes a device ID once per process and caches it through Lazy. When the registry key or value
 * is missing, or the read throws, the computer name is hashed in its place.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrariNia.Services;

/// <summary>本机设备指纹：Windows MachineGuid 的 SHA-256，随登录与音频授权一同提交。</summary>
public static class DeviceService
{
    private static readonly Lazy<string> DeviceId = new(() =>
    {
        string seed;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            seed = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            seed = Environment.MachineName;
        }
        // Hashes "BrariNia:" plus the seed, hex-encodes the 32-byte digest into 64 uppercase
        // characters, and keeps the first 32.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("BrariNia:" + seed)))[..32];
    });

    public static string GetDeviceId() => DeviceId.Value;
}
