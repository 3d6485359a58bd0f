using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrariNia.Models;

namespace BrariNia.Services;

/// <summary>
/// Holds app settings and the login session under the roaming AppData folder. Loading happens in
/// the constructor. The session and client identity files are DPAPI-protected for the current
/// Windows user.
/// </summary>
public class SettingsService
{
    /// <summary>
    /// Marks client_identity.dat as a base64 DPAPI blob. Content without this prefix is ignored,
    /// and a new identity is generated over it.
    /// </summary>
    private const string DpapiPrefix = "DPAPI1:";
    /// <summary>
    /// Marks session.dat as a base64 DPAPI blob. Without it, the file is read as plain session JSON
    /// and rewritten protected.
    /// </summary>
    private const string DpapiUserPrefix = "DPAPI2:";
    internal const string DefaultBackendHost = "backend.example";
    internal const int DefaultBackendPort = 443;
    /// <summary>
    /// Passed as the DPAPI flags so a call fails instead of waiting on a prompt.
    /// </summary>
    private const int CryptProtectUiForbidden = 1;
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
    /// <summary>
    /// NormalizeBackendEndpoint maps these hosts, matched case-insensitively, to the default host
    /// and port.
    /// </summary>
    private static readonly string[] LegacyBackendHosts =
    [
        "legacy-backend.example",
        "www.legacy-backend.example",
        "203.0.113.10",
    ];
    /// <summary>
    /// Named literals let NaN or Infinity in a number setting load instead of failing the whole
    /// file and falling back to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    private readonly string _settingsFile;
    private readonly string _sessionFile;
    private readonly string _clientIdentityFile;
    private bool _hasLegacySensitiveConfig;
    private ClientIdentity? _clientIdentity;

    public AppSettings Settings { get; private set; } = new();
    public Session? CurrentSession { get; private set; }

    public SettingsService()
    {
        // The folder must exist before LoadSettings can save migrated settings.
        Directory.CreateDirectory(AppDataDir);
        _settingsFile = Path.Combine(AppDataDir, "settings.json");
        _sessionFile = Path.Combine(AppDataDir, "session.dat");
        _clientIdentityFile = Path.Combine(AppDataDir, "client_identity.dat");
        LoadSettings();
        LoadSession();
    }

    /// <summary>
    /// Cached after the first success. A missing or unprefixed file means a new key is written,
    /// replacing any earlier identity. Every failure, including a blob made under another Windows
    /// user, surfaces as one CryptographicException, and the inner cause is dropped.
    /// </summary>
    public ClientIdentity GetOrCreateClientIdentity()
    {
        if (_clientIdentity is not null) return _clientIdentity;
        try
        {
            if (File.Exists(_clientIdentityFile))
            {
                var protectedText = File.ReadAllText(_clientIdentityFile, Encoding.UTF8);
                if (protectedText.StartsWith(DpapiPrefix, StringComparison.Ordinal))
                {
                    var protectedBytes = Convert.FromBase64String(protectedText[DpapiPrefix.Length..]);
                    var bytes = UnprotectBytes(protectedBytes);
                    _clientIdentity = ClientIdentity.FromPkcs8(bytes);
                    return _clientIdentity;
                }
            }
            var generated = ClientIdentity.Create();
            var exported = ProtectBytes(generated.ExportPkcs8PrivateKey());
            File.WriteAllText(_clientIdentityFile, DpapiPrefix + Convert.ToBase64String(exported), Encoding.UTF8);
            _clientIdentity = generated;
            return generated;
        }
        catch
        {
            throw new CryptographicException("设备指纹初始化失败，请确认当前 Windows 账户可以访问本机可信密钥。");
        }
    }

    /// <summary>
    /// Errors are swallowed, so callers get no sign that the file was not written.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            var json = JsonSerializer.Serialize(Settings, SettingsJsonOptions);
            File.WriteAllText(_settingsFile, json);
        }
        catch { }
    }

    /// <summary>异步保存设置</summary>
    public Task SaveSettingsAsync() => Task.Run(SaveSettings);

    /// <summary>
    /// 保存会话：Windows 可用时使用 DPAPI 绑定当前 Windows 用户。
    /// </summary>
    public void SaveSession(Session session)
    {
        // Set before writing, so the running app keeps the session even if the write fails.
        CurrentSession = session;
        try
        {
            var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = false });
            var bytes = Encoding.UTF8.GetBytes(json);
            var protectedBytes = ProtectBytes(bytes);
            File.WriteAllText(_sessionFile, DpapiUserPrefix + Convert.ToBase64String(protectedBytes), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// A failed delete is ignored; the in-memory session is cleared regardless.
    /// </summary>
    public void ClearSession()
    {
        CurrentSession = null;
        try { File.Delete(_sessionFile); } catch { }
    }

    private void LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsFile))
            {
                var json = File.ReadAllText(_settingsFile);
                // Checked on the raw text before deserializing. The flag forces a rewrite, and
                // that rewrite emits only AppSettings members.
                _hasLegacySensitiveConfig = json.Contains("draderex_session", StringComparison.OrdinalIgnoreCase)
                    || json.Contains("draderex_user", StringComparison.OrdinalIgnoreCase);
                Settings = JsonSerializer.Deserialize<AppSettings>(json, SettingsJsonOptions) ?? new();
            }
        }
        catch { Settings = new(); }
        // Runs even after a failed load, so defaults are normalized too.
        MigrateLegacyBackendEndpoint();
    }

    public static (string Host, int Port) NormalizeBackendEndpoint(string? host, int port)
    {
        var normalizedHost = (host ?? DefaultBackendHost).Trim();
        var normalizedPort = port is > 0 and <= 65535 ? port : DefaultBackendPort;

        // A scheme-qualified value supplies host and port. An https URL without a port yields 443.
        // A port of -1 keeps the earlier port.
        if (Uri.TryCreate(normalizedHost, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
        {
            normalizedHost = uri.Host;
            if (uri.Port > 0) normalizedPort = uri.Port;
        }

        // Strips any path left on a value without a scheme.
        var slashIndex = normalizedHost.IndexOfAny(['/', '\\']);
        if (slashIndex >= 0) normalizedHost = normalizedHost[..slashIndex].Trim();

        if (string.IsNullOrWhiteSpace(normalizedHost))
        {
            normalizedHost = DefaultBackendHost;
            normalizedPort = DefaultBackendPort;
        }

        if (normalizedPort is <= 0 or > 65535) normalizedPort = DefaultBackendPort;

        // Checked last so hosts pulled out of URLs are caught too.
        if (LegacyBackendHosts.Any(legacy => string.Equals(legacy, normalizedHost, StringComparison.OrdinalIgnoreCase)))
        {
            normalizedHost = DefaultBackendHost;
            normalizedPort = DefaultBackendPort;
        }

        return (normalizedHost, normalizedPort);
    }

    private void MigrateLegacyBackendEndpoint()
    {
        var migrated = NormalizeBackendEndpoint(Settings.BackendHost, Settings.BackendPort);
        // Compared before assigning; the file is saved only on a change or when legacy keys are
        // present.
        var changed = !string.Equals(Settings.BackendHost, migrated.Host, StringComparison.Ordinal)
            || Settings.BackendPort != migrated.Port;

        Settings.BackendHost = migrated.Host;
        Settings.BackendPort = migrated.Port;

        if (changed || _hasLegacySensitiveConfig)
        {
            SaveSettings();
        }
    }

    /// <summary>
    /// Accepts a prefixed DPAPI blob or older plain JSON. Plain JSON with a token is re-saved
    /// protected. Any failure leaves no session.
    /// </summary>
    private void LoadSession()
    {
        try
        {
            if (!File.Exists(_sessionFile))
            {
                return;
            }

            var text = File.ReadAllText(_sessionFile, Encoding.UTF8);
            if (text.StartsWith(DpapiUserPrefix, StringComparison.Ordinal))
            {
                var protectedBytes = Convert.FromBase64String(text[DpapiUserPrefix.Length..]);
                var bytes = UnprotectBytes(protectedBytes);
                var json = Encoding.UTF8.GetString(bytes);
                CurrentSession = JsonSerializer.Deserialize<Session>(json);
                return;
            }

            var legacySession = JsonSerializer.Deserialize<Session>(text);
            if (legacySession is null || string.IsNullOrWhiteSpace(legacySession.Token))
            {
                return;
            }

            // Overwrites the plain file with the protected form and sets CurrentSession.
            SaveSession(legacySession);
        }
        catch { CurrentSession = null; }
    }

    /// <summary>
    /// No entropy is passed, so any process under the same Windows user can unprotect the result.
    /// The DPAPI output buffer needs LocalFree, and the input buffer needs FreeHGlobal.
    /// </summary>
    internal static byte[] ProtectBytes(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("当前系统不支持 Windows 用户级加密。");
        }

        var input = new DataBlob { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        try
        {
            Marshal.Copy(data, 0, input.Data, data.Length);
            if (!CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out var output))
            {
                // GetLastWin32Error is meaningful here because the import sets SetLastError.
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            try
            {
                var encrypted = new byte[output.Size];
                Marshal.Copy(output.Data, encrypted, 0, output.Size);
                return encrypted;
            }
            finally { LocalFree(output.Data); }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
        }
    }

    /// <summary>
    /// Fails with CryptographicException for blobs made under another Windows user or machine.
    /// </summary>
    internal static byte[] UnprotectBytes(byte[] encrypted)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("当前系统不支持 Windows 用户级加密。");
        }

        var input = new DataBlob { Size = encrypted.Length, Data = Marshal.AllocHGlobal(encrypted.Length) };
        try
        {
            Marshal.Copy(encrypted, 0, input.Data, encrypted.Length);
            if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out var output))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            try
            {
                var decrypted = new byte[output.Size];
                Marshal.Copy(output.Data, decrypted, 0, output.Size);
                return decrypted;
            }
            finally { LocalFree(output.Data); }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn,
        string? description,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn,
        IntPtr description,
        IntPtr optionalEntropy,
        IntPtr reserved,
        IntPtr promptStruct,
        int flags,
        out DataBlob dataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Field order mirrors the native DATA_BLOB: the byte count, then the pointer.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }
}
