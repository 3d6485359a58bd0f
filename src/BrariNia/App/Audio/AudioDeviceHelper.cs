using System.Runtime.InteropServices;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace App.Audio;

/// <summary>
/// 音频设备查询：WASAPI 端点按规范化名称匹配（小写、只留字母数字、互相包含），
/// 所以 "cablec"、"CABLE-C" 都能找到 "CABLE-C Input (VB-Audio Cable C)"，WinMM 截断到 31 字的名称也能对上完整名称。
/// WinMM 录音设备列表只列实体麦克风：VB-Audio 的虚拟声卡（CABLE、VoiceMeeter）不算可用的麦克风。
/// 返回的 <see cref="MMDevice"/> 由调用方释放。
/// </summary>
internal static class AudioDeviceHelper
{
    /// <summary>
    /// This is compared against normalized names, so spellings such as "VB-Audio" or "VB Audio" all
    /// match.
    /// </summary>
    private const string VirtualDeviceVendor = "vbaudio";

    /// <summary>名称匹配的已启用播放端点；没有时为空。</summary>
    public static MMDevice? FindRenderDeviceByName(string name) => FindEndpoint(DataFlow.Render, name);

    /// <summary>
    /// The found endpoint is disposed at once because only its existence matters. COM failures read
    /// as "not present".
    /// </summary>
    public static bool RenderDeviceExists(string name)
    {
        try
        {
            using MMDevice? device = FindRenderDeviceByName(name);
            return device != null;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only active playback endpoints count. A COM failure reads as "no device".
    /// </summary>
    public static bool HasRenderDevice()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).Count > 0;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// 选麦克风的采集端点：给了名称按名称找；否则 <paramref name="useDefault"/> 时取系统默认录音设备，
    /// 不然取第一个已启用的实体麦克风（跳过虚拟声卡）。
    /// </summary>
    public static MMDevice? SelectCaptureDevice(string? name, bool useDefault)
    {
        if (!string.IsNullOrWhiteSpace(name))
            return FindEndpoint(DataFlow.Capture, name);

        using var enumerator = new MMDeviceEnumerator();
        if (useDefault)
        {
            // When the system has no default capture endpoint, this returns null instead of
            // querying for one.
            return enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                : null;
        }

        MMDevice? found = null;
        // Every enumerated endpoint except the one returned is disposed here, so the caller owns
        // only the result.
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            if (found == null && IsUsableDeviceName(device.FriendlyName))
                found = device;
            else
                device.Dispose();
        }

        return found;
    }

    /// <summary>名称匹配的采集端点的状态（已启用的优先）；没有这样的端点（或驱动已卸载）时为空。</summary>
    public static DeviceState? GetCaptureDeviceState(string name)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            DeviceState? state = null;
            foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(
                         DataFlow.Capture, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged))
            {
                using (device)
                {
                    // Once an active match is seen it is kept. Otherwise a later match replaces an
                    // earlier disabled or unplugged one.
                    if (state != DeviceState.Active && NamesMatch(name, device.FriendlyName))
                        state = device.State;
                }
            }

            return state;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Either normalized name may contain the other, e.g. a WinMM name cut to 31 characters against
    /// the full endpoint name. A short name like "mic" matches any device containing it. Names that
    /// normalize to empty never match.
    /// </summary>
    public static bool NamesMatch(string first, string second)
    {
        string a = Normalize(first);
        string b = Normalize(second);
        return a.Length > 0 && b.Length > 0 && (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal));
    }

    /// <summary>可当作麦克风用的设备名：非空，且不是 VB-Audio 虚拟声卡。</summary>
    public static bool IsUsableDeviceName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !Normalize(name).Contains(VirtualDeviceVendor, StringComparison.Ordinal);

    /// <summary>WinMM 录音设备的名称；编号无效时为空串。</summary>
    public static string GetWaveInProductName(int deviceNumber)
    {
        // Both an out-of-range number and a driver error give an empty string, which
        // IsUsableDeviceName rejects.
        if (deviceNumber < 0 || deviceNumber >= WaveInEvent.DeviceCount)
            return string.Empty;
        try
        {
            return WaveInEvent.GetCapabilities(deviceNumber).ProductName ?? string.Empty;
        }
        catch (MmException)
        {
            return string.Empty;
        }
    }

    /// <summary>可用的 WinMM 录音设备（编号、名称）。</summary>
    public static IEnumerable<(int Index, string Name)> EnumerateWaveInNames()
    {
        // Indices are WinMM device numbers, so filtered-out devices leave gaps. Callers must use
        // Index, not the list position.
        var devices = new List<(int, string)>();
        for (int index = 0; index < WaveInEvent.DeviceCount; index++)
        {
            string name = GetWaveInProductName(index);
            if (IsUsableDeviceName(name))
                devices.Add((index, name));
        }

        return devices;
    }

    /// <summary>WinMM 播放设备（编号、名称）。</summary>
    public static IEnumerable<(int Index, string Name)> EnumerateWaveOutNames()
    {
        var devices = new List<(int, string)>();
        // Unlike the capture list, playback devices are not filtered. A device whose caps query
        // fails is skipped without notice.
        int count = WaveInterop.waveOutGetNumDevs();
        for (int index = 0; index < count; index++)
        {
            if (WaveInterop.waveOutGetDevCaps((IntPtr)index, out WaveOutCapabilities capabilities, Marshal.SizeOf<WaveOutCapabilities>()) == MmResult.NoError)
                devices.Add((index, capabilities.ProductName));
        }

        return devices;
    }

    /// <summary>该编号的录音设备存在且可用作麦克风。</summary>
    public static bool IsUsableWaveInDevice(int deviceNumber) => IsUsableDeviceName(GetWaveInProductName(deviceNumber));

    /// <summary>系统默认麦克风的 WinMM 编号（默认设备不可用时取第一个可用麦克风）；没有麦克风时为 -1。</summary>
    public static int FindWaveInDeviceIndex()
    {
        var devices = EnumerateWaveInNames().ToList();
        if (devices.Count == 0)
            return -1;

        try
        {
            using MMDevice? defaultDevice = SelectCaptureDevice(null, true);
            if (defaultDevice != null)
            {
                string defaultName = defaultDevice.FriendlyName;
                foreach (var (index, name) in devices)
                {
                    // The first loosely matching name wins, so with similar device names this can
                    // pick a different device than the default.
                    if (NamesMatch(name, defaultName))
                        return index;
                }
            }
        }
        catch (COMException)
        {
        }

        // This is also reached when the default lookup throws or matches nothing.
        return devices[0].Index;
    }

    /// <summary>
    /// Returns the first active endpoint whose name matches and disposes all the others.
    /// </summary>
    private static MMDevice? FindEndpoint(DataFlow flow, string name)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice? found = null;
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (found == null && NamesMatch(name, device.FriendlyName))
                found = device;
            else
                device.Dispose();
        }

        return found;
    }

    /// <summary>
    /// "CABLE-C Input" becomes "cablecinput". Non-ASCII letters and digits are kept.
    /// </summary>
    private static string Normalize(string? name) =>
        string.Concat((name ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant));
}
