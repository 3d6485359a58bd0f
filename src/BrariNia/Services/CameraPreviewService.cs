using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BrariNia.ViewModels;
using Localization;

namespace BrariNia.Services;

/// <summary>相机画面的旋转方向（在缩放到竖屏输出之前应用）。</summary>
public enum CameraRotationMode
{
    None,
    Rotate90Clockwise,
    Rotate90CounterClockwise,
    Rotate180
}

/// <summary>
/// 相机预览：用外部解码工具读取 DirectShow 摄像头，旋转后缩放补边为 1080×1920，
/// 从标准输出按帧读取 BGR24 并逐帧通知（与 <see cref="VideoPreviewService"/> 同一输出格式）。
/// </summary>
public sealed class CameraPreviewService
{
    private const string DirectShowFormat = "dshow";

    private readonly object _sync = new();
    private Process? _process;
    private CancellationTokenSource? _cancellation;

    /// <summary>每帧 BGR24 画面（后台线程触发，缓冲区会被复用）。</summary>
    public event Action<byte[]>? BgrFrameReady;

    /// <summary>解码工具意外结束，参数为其错误输出。</summary>
    public event Action<string>? Failed;

    /// <summary>本机 DirectShow 视频设备名，不含本产品自己的虚拟摄像头。</summary>
    public static List<string> ListVideoDevices()
    {
        using Process process = StartTool(
            new ProcessStartInfo { RedirectStandardError = true },
            StringTable.FfmpegHideBannerOption(), "-list_devices", "true", StringTable.FfmpegFormatOption(), DirectShowFormat, StringTable.FfmpegInputOption(), "dummy");
        // The device listing arrives on stderr. It is read to the end before WaitForExit so a full
        // pipe cannot block the tool.
        string listing = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return Regex.Matches(listing, "\"([^\"]+)\" \\(video\\)")
            .Select(match => match.Groups[1].Value)
            .Where(name => name != VirtualCameraRepairService.CameraName)
            .Distinct()
            .ToList();
    }

    public void Start(string deviceName, CameraRotationMode rotation)
    {
        // Only one tool process runs at a time; a new start first tears down the previous one.
        Stop();
        // Each prefix ends with a comma so it chains in front of the scale filter; None adds
        // nothing.
        string rotate = rotation switch
        {
            CameraRotationMode.Rotate90Clockwise => "transpose=1,",
            CameraRotationMode.Rotate90CounterClockwise => "transpose=2,",
            CameraRotationMode.Rotate180 => "hflip,vflip,",
            _ => string.Empty
        };
        Process process = StartTool(
            new ProcessStartInfo { RedirectStandardOutput = true, RedirectStandardError = true },
            StringTable.FfmpegHideBannerOption(), StringTable.FfmpegLogLevelOption(), StringTable.LogKindError(), StringTable.FfmpegFormatOption(), DirectShowFormat,
            StringTable.FfmpegInputOption(), "video=" + deviceName, StringTable.FfmpegNoAudioOption(), StringTable.FfmpegVideoFilterOption(),
            $"{rotate}{StringTable.FfmpegScaleFilterPrefix()}1080{StringTable.ColonSeparator()}1920{StringTable.FfmpegScaleFitDecreaseSuffix()}{StringTable.FfmpegPadFilterPrefix()}1080{StringTable.ColonSeparator()}1920{StringTable.FfmpegPadCenterSuffix()}{StringTable.FfmpegFpsFilterPrefix()}30",
            StringTable.FfmpegPixelFormatOption(), StringTable.FfmpegBgr24PixelFormat(), StringTable.FfmpegFormatOption(), StringTable.FfmpegRawVideoFormat(), StringTable.FfmpegStdoutPipeOutput());
        CancellationTokenSource cancellation = new();
        lock (_sync)
        {
            _process = process;
            _cancellation = cancellation;
        }

        // This is not awaited; read errors surface only through Failed.
        _ = ReadFramesAsync(process, cancellation.Token);
    }

    public void Stop()
    {
        Process? process;
        CancellationTokenSource? cancellation;
        lock (_sync)
        {
            process = _process;
            cancellation = _cancellation;
            _process = null;
            _cancellation = null;
        }

        // Cancelling before the kill makes the reader's exception filters see cancellation, so a
        // deliberate stop never raises Failed.
        cancellation?.Cancel();
        try
        {
            // Kill(true) ends the whole process tree and throws InvalidOperationException if the
            // process has already exited.
            process?.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }

        process?.Dispose();
        cancellation?.Dispose();
    }

    private static Process StartTool(ProcessStartInfo info, params string[] arguments)
    {
        info.FileName = VideoProcessViewModel.FindToolPath() ?? throw new InvalidOperationException(StringTable.CameraPreviewDecoderMissing());
        // Shell execution must be off for stream redirection. ArgumentList passes each entry as
        // one argument, so a device name with spaces stays whole.
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        foreach (string argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        return Process.Start(info) ?? throw new InvalidOperationException(StringTable.CameraPreviewDecoderStartFailed());
    }

    private async Task ReadFramesAsync(Process process, CancellationToken cancellationToken)
    {
        // Every handler gets this same array, so it must copy what it keeps before returning; the
        // next read overwrites it. A 1080×1920 BGR24 frame is 1080 × 1920 × 3 = 6,220,800 bytes,
        // and FrameBytes must match that or reads drift across frame boundaries.
        byte[] frame = new byte[VirtualCameraOutputService.FrameBytes];
        // Stderr is drained alongside stdout so the tool cannot stall on a full error pipe; the
        // collected text becomes the Failed message.
        Task<string> errors = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            while (true)
            {
                await process.StandardOutput.BaseStream.ReadExactlyAsync(frame, cancellationToken).ConfigureAwait(false);
                BgrFrameReady?.Invoke(frame);
            }
        }
        catch (EndOfStreamException) when (!cancellationToken.IsCancellationRequested)
        {
            // ReadExactlyAsync throws EndOfStreamException when stdout ends, including mid-frame,
            // which means the tool exited on its own.
            Failed?.Invoke((await errors.ConfigureAwait(false)).Trim());
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Failed?.Invoke(ex.Message);
        }
        catch (Exception)
        {
        }
    }
}
