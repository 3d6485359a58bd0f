/*
 * Checks whether the camera's COM class is registered in the 64-bit classes-root view and listed
 * under the video input device category, and repairs it by running regsvr32 elevated on the
 * packaged DLL. RepairAsync runs its pre-checks, launches regsvr32 silently through the shell with
 * the runas verb, waits for it to exit, pauses briefly, then uses IsRegistered to confirm the
 * registered path matches the packaged file. Cancellation and exceptions become failure results
 * rather than being thrown. Messages are English when language is "en" in any case, and Chinese
 * otherwise.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace BrariNia.Services;

/// <summary>User-facing result for checking/repairing the packaged MFNow output.</summary>
public sealed record VirtualCameraRepairResult(
    bool Success,
    string Code,
    string Detail,
    bool RequiresRestart = false);

/// <summary>
/// Checks and repairs the packaged USB camera output by registering its DirectShow
/// filter through the Windows registration tool with administrator rights.
/// </summary>
public static class VirtualCameraRepairService
{
    public const string CameraName = "DRADEREX Virtual Camera";
    public const string CameraClsid = "{6D2A9B9C-2F30-4A4A-8D8F-4C8D9A3C9B71}";
    private const string VideoInputDeviceCategory = "{860BB310-5D01-11D0-BD3B-00A0C911CE86}";

    /// <summary>
    /// True only when the CLSID default value names an existing file, an Instance entry under the
    /// category carries this CLSID, and, if expectedPath is given, both full paths match ignoring
    /// case. For example, "c:\app\x.DLL" matches "C:\App\x.dll". Invalid path text makes
    /// GetFullPath throw, which returns false.
    /// </summary>
    public static bool IsRegistered(string? expectedPath = null)
    {
        try
        {
            return QueryRegisteredServer(out string serverPath, out bool present)
                   && File.Exists(serverPath)
                   && present
                   && (string.IsNullOrWhiteSpace(expectedPath)
                       || string.Equals(
                           Path.GetFullPath(serverPath),
                           Path.GetFullPath(expectedPath),
                           StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public static async Task<VirtualCameraRepairResult> RepairAsync(string? language = null, CancellationToken cancellationToken = default)
    {
        // Only the Native/win-x64 location is registered. The output service's loader also accepts
        // the base directory.
        string portableDll = Path.Combine(AppContext.BaseDirectory, "Native", "win-x64", "draderex_virtual_camera_filter_x64.dll");
        if (!File.Exists(portableDll))
            return Failure("file_missing", "虚拟摄像头组件缺失。", "The packaged virtual-camera component is missing.", language);
        if (!Environment.Is64BitOperatingSystem)
            return Failure("unsupported", "当前系统不是 64 位 Windows，无法安装 USB 摄像头输出。", "The current operating system is not 64-bit Windows.", language);

        string regSvr32 = RegSvr32Path();
        if (!File.Exists(regSvr32))
            return Failure("package_incomplete", "精简安装包缺少授权的 32/64 位 MFNow 输出 DLL。", "The compact installation package does not contain the authoritative dual MFNow output DLLs.", language);

        try
        {
            // Checked before the elevation prompt appears, so an already-cancelled token never
            // launches regsvr32.
            cancellationToken.ThrowIfCancellationRequested();
            (int exit, string output) = await RunRegSvr32Async(
                regSvr32,
                $"/s \"{portableDll}\"",
                cancellationToken).ConfigureAwait(false);
            // FormatNativeCode shows the exit code as eight hex digits, for example -1 becomes
            // 0xFFFFFFFF and 5 becomes 0x00000005.
            if (exit != 0)
            {
                return Failure(
                    "registration_failed",
                    "MFNow DLL 注册失败，请以管理员权限运行。\nregsvr32 代码：" + FormatNativeCode(exit),
                    "MFNow DLL registration failed. Run as administrator. regsvr32 code: " + FormatNativeCode(exit),
                    language);
            }

            // Waits 350 ms before re-reading the registry. Cancellation during this wait ends as
            // the "cancelled" result.
            await Task.Delay(350, cancellationToken).ConfigureAwait(false);
            if (!IsRegistered(portableDll))
                return Failure("registration_mismatch", "MFNow 注册后未能确认 USB 摄像头。", "MFNow registered, but the USB camera could not be confirmed.", language);

            return new VirtualCameraRepairResult(
                true,
                "ok",
                string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                    ? "USB camera filter is installed."
                    : "USB 摄像头输出组件已就绪。",
                RequiresRestart: false);
        }
        catch (OperationCanceledException)
        {
            return Failure("cancelled", "USB 摄像头检查已取消，请重试。", "USB camera check was cancelled. Please try again.", language);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return Failure("elevation_cancelled", "管理员授权已取消，无法注册 USB 摄像头。", "Administrator permission was cancelled; the USB camera could not be registered.", language);
        }
        catch (Win32Exception ex)
        {
            return Failure("process_failed", "无法启动系统注册工具。\n" + ex.Message, "Could not start the Windows registration tool. " + ex.Message, language);
        }
        catch (Exception ex)
        {
            return Failure("repair_failed", "USB 摄像头注册失败。\n" + ex.Message, "USB camera registration failed. " + ex.Message, language);
        }
    }

    /// <summary>
    /// The runas verb only takes effect with UseShellExecute true, which also means output cannot
    /// be redirected, so Output is always empty. Cancelling stops the wait but does not end
    /// regsvr32 itself.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunRegSvr32Async(string executable, string arguments, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            }
        };
        if (!process.Start())
            throw new InvalidOperationException("regsvr32 did not start.");
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return (process.ExitCode, string.Empty);
    }
    private static string FormatNativeCode(int code) => $"0x{unchecked((uint)code):X8}";

    /// <summary>
    /// A 32-bit process uses Sysnative, which WOW64 maps to the 64-bit System32, so the 64-bit
    /// regsvr32 runs either way.
    /// </summary>
    private static string RegSvr32Path()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return Environment.Is64BitProcess
            ? Path.Combine(windows, "System32", "regsvr32.exe")
            : Path.Combine(windows, "Sysnative", "regsvr32.exe");
    }

    /// <summary>
    /// Returns true as soon as the CLSID default value is a non-blank string, even if no category
    /// instance matches. The present flag reports that scan separately. A missing Instance key
    /// yields an empty list and leaves present false.
    /// </summary>
    private static bool QueryRegisteredServer(out string serverPath, out bool present)
    {
        serverPath = string.Empty;
        present = false;
        try
        {
            // A 64-bit process needs the registry64 view to see the native
            // HKCR\\CLSID registration created by the 64-bit regsvr32.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
            using var clsid = baseKey.OpenSubKey(@"CLSID\\" + CameraClsid);
            // An empty name reads the key's default value, which holds the registered server path.
            if (clsid?.GetValue(string.Empty) is not string path || string.IsNullOrWhiteSpace(path))
                return false;
            serverPath = path;

            using var categories = baseKey.OpenSubKey(@"CLSID\\" + VideoInputDeviceCategory + @"\\Instance");
            foreach (string? named in categories?.GetSubKeyNames() ?? [])
            {
                using var instance = categories!.OpenSubKey(named!);
                if (string.Equals(
                    instance?.GetValue("CLSID") as string,
                    CameraClsid,
                    StringComparison.OrdinalIgnoreCase))
                {
                    present = true;
                    break;
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    private static VirtualCameraRepairResult Failure(
        string code,
        string zh,
        string en,
        string? language)
    {
        // The code and the English or Chinese text are the only varying parts. Every failure has
        // RequiresRestart false.
        bool english = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
        return new VirtualCameraRepairResult(false, code, english ? en : zh);
    }

}
