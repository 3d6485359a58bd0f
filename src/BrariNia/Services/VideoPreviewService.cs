/*
 * Plays a video file as a stream of raw frames by running an external decoder process and reading
 * its standard output in fixed-size chunks, one chunk per frame event. Playback position is an
 * offset plus a stopwatch that runs only while a decoder is active. Pause, Seek, Stop and Resume
 * all tear down the decoder and record where playback stopped, and Resume or Seek start a fresh
 * process from that offset. A generation counter, bumped on every start and stop, lets late
 * duration probes and frame readers from replaced processes drop their results.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BrariNia.ViewModels;
using Localization;

namespace BrariNia.Services;

/// <summary>
/// 动态字幕区视频预览。启动外部解码工具，从其标准输出按固定帧大小读取原始 BGR 帧并逐帧通知，
/// 同时维护播放位置、时长与结束状态。
/// </summary>
public sealed class VideoPreviewService : IDisposable
{
    /// <summary>
    /// Guards every field below; the generation field is also read with Volatile and changed with
    /// Interlocked.
    /// </summary>
    private readonly object sync = new();
    private Process? decoderProcess;
    private CancellationTokenSource? decoderCancellation;
    private Stopwatch? playClock;
    private string? sourcePath;
    /// <summary>
    /// Position where the current decoder run began; the stopwatch adds the time played since then.
    /// </summary>
    private TimeSpan positionOffset;
    private TimeSpan duration;
    /// <summary>
    /// Bumped by both StartDecoder and StopDecoder, so each background task's captured id matches
    /// only while its own process is the current one.
    /// </summary>
    private int generation;

    /// <summary>每个解码完成的 BGR 帧（在后台线程触发，帧缓冲区会被复用）。</summary>
    public event Action<byte[]>? BgrFrameReady;

    public event Action<TimeSpan>? DurationReady;

    public event Action? MediaEnded;

    public event Action<string>? Failed;

    public bool IsPlaying
    {
        get
        {
            lock (sync)
            {
                return playClock?.IsRunning ?? false;
            }
        }
    }

    public bool HasSource
    {
        get
        {
            lock (sync)
            {
                return !string.IsNullOrWhiteSpace(sourcePath);
            }
        }
    }

    public TimeSpan Position
    {
        get
        {
            lock (sync)
            {
                // Example: an offset of 5s and 2s on a running clock gives 7s; after Pause the
                // clock is reset, so this stays at 7s.
                return positionOffset+(playClock?.Elapsed ?? TimeSpan.Zero);
            }
        }
    }

    public TimeSpan Duration
    {
        get
        {
            lock (sync)
            {
                return duration;
            }
        }
    }

    public void Start(string path)
    {
        // A bad path raises Failed and returns before Stop, so any current playback keeps running.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            Failed?.Invoke(StringTable.CameraPreviewFileMissing());
            return;
        }

        // Clears the previous source and kills its decoder first, so frames from the old file
        // cannot arrive after the new start.
        Stop(true);
        lock (sync)
        {
            sourcePath = path;
            positionOffset = TimeSpan.Zero;
            // Zeroing the duration makes StartDecoder probe the new file.
            duration = TimeSpan.Zero;
        }

        StartDecoder(path, TimeSpan.Zero);
    }

    public void Pause()
    {
        lock (sync)
        {
            // Folds the elapsed time into the offset before resetting the clock, so Position stays
            // correct and Resume can restart from it.
            this.positionOffset=this.positionOffset+(this.playClock?.Elapsed ?? TimeSpan.Zero);
            this.playClock?.Reset();
        }
        StopDecoder();
    }

    public void Resume()
    {
        string? path;
        TimeSpan from;
        lock (sync)
        {
            path=sourcePath;
            from=positionOffset;
        }

        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            // Kills any decoder still running, so two processes never write frames at once.
            StopDecoder();
            StartDecoder(path, from);
        }
    }

    public void Seek(TimeSpan position)
    {
        // Negative targets are clamped to the start of the file.
        if (position<TimeSpan.Zero)
        {
            position=TimeSpan.Zero;
        }

        string? path;
        bool wasPlaying;
        lock (sync)
        {
            path=sourcePath;
            wasPlaying=playClock?.IsRunning ?? false;
            positionOffset=position;
            // When paused, only the offset changes and no decoder starts; a later Resume begins
            // from the new position.
            playClock?.Reset();
        }

        StopDecoder();
        if (wasPlaying && !string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            StartDecoder(path, position);
        }
    }

    public void Stop(bool clearPath = false)
    {
        lock (sync)
        {
            // Same folding as Pause; with clearPath the offset is zeroed right after, so the
            // folded value is discarded.
            positionOffset+=playClock?.Elapsed ?? TimeSpan.Zero;
            playClock?.Reset();
        }
        StopDecoder();
        if (clearPath)
        {
            lock (sync)
            {
                sourcePath=null;
                positionOffset=TimeSpan.Zero;
                duration=TimeSpan.Zero;
            }
        }
    }

    private void StartDecoder(string path, TimeSpan from)
    {
        // When no decoder tool is found, Failed is raised, no clock starts and IsPlaying stays
        // false.
        string? toolPath=VideoProcessViewModel.FindToolPath();
        if (toolPath==null)
        {
            Failed?.Invoke(StringTable.CameraPreviewDecoderMissing());
            return;
        }

        CancellationTokenSource cts=new CancellationTokenSource();
        // This id is newer than the one set by any StopDecoder call that ran before it, so tasks
        // started here are the only ones allowed to publish.
        int id=Interlocked.Increment(ref generation);
        ProcessStartInfo psiDec=new ProcessStartInfo
        {
            FileName=toolPath,
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true
        };
        psiDec.ArgumentList.Add(StringTable.FfmpegHideBannerOption());
        psiDec.ArgumentList.Add(StringTable.FfmpegLogLevelOption());
        psiDec.ArgumentList.Add(StringTable.LogKindError());
        psiDec.ArgumentList.Add(StringTable.FfmpegRealtimeInputOption());
        // A start offset is passed only when it is above zero; the seconds are formatted with the
        // invariant culture so the text does not depend on the user's locale.
        if (from>TimeSpan.Zero)
        {
            psiDec.ArgumentList.Add(StringTable.FfmpegSeekOption());
            psiDec.ArgumentList.Add(from.TotalSeconds.ToString(StringTable.CameraPreviewSeekSecondsFormat(), CultureInfo.InvariantCulture));
        }

        psiDec.ArgumentList.Add(StringTable.FfmpegInputOption());
        psiDec.ArgumentList.Add(path);
        psiDec.ArgumentList.Add(StringTable.FfmpegNoAudioOption());
        psiDec.ArgumentList.Add(StringTable.FfmpegVideoFilterOption());
        psiDec.ArgumentList.Add($"{StringTable.FfmpegScaleFilterPrefix()}1080{StringTable.ColonSeparator()}1920{StringTable.FfmpegScaleFitDecreaseSuffix()}{StringTable.FfmpegPadFilterPrefix()}1080{StringTable.ColonSeparator()}1920{StringTable.FfmpegPadCenterSuffix()}{StringTable.FfmpegFpsFilterPrefix()}30");
        psiDec.ArgumentList.Add(StringTable.FfmpegPixelFormatOption());
        psiDec.ArgumentList.Add(StringTable.FfmpegBgr24PixelFormat());
        psiDec.ArgumentList.Add(StringTable.FfmpegFormatOption());
        psiDec.ArgumentList.Add(StringTable.FfmpegRawVideoFormat());
        psiDec.ArgumentList.Add(StringTable.FfmpegThreadsOption());
        psiDec.ArgumentList.Add(StringTable.NumberOneString());
        psiDec.ArgumentList.Add(StringTable.FfmpegStdoutPipeOutput());

        Process dec;
        try
        {
            // A null return is turned into an exception, so both failure paths dispose the token
            // source and report through Failed.
            dec=Process.Start(psiDec) ?? throw new InvalidOperationException(StringTable.CameraPreviewDecoderStartFailed());
        }
        catch (Exception ex)
        {
            cts.Dispose();
            Failed?.Invoke(ex.Message);
            return;
        }

        lock (sync)
        {
            decoderProcess=dec;
            decoderCancellation=cts;
            positionOffset=from;
            // The clock starts only once the process exists, so Position counts from the moment
            // decoding began.
            playClock=Stopwatch.StartNew();
        }

        // Probes only when no duration is known; after Start resets it to zero the new file is
        // probed, but Resume and Seek on the same file are not.
        if (Duration<=TimeSpan.Zero)
        {
            _=ProbeDurationAsync(toolPath, path, cts.Token, id);
        }

        // Standard error is also redirected and must be read, or the child could block once that
        // pipe fills.
        _=DrainStandardErrorAsync(dec, cts.Token);
        _=this.ReadFramesAsync(dec, cts.Token, id);
    }

    /// <summary>
    /// Discards everything; errors and cancellation are swallowed because the output is never used.
    /// </summary>
    private static async Task DrainStandardErrorAsync(Process process, CancellationToken cancellationToken)
    {
        try
        {
            await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private async Task ProbeDurationAsync(string executablePath, string mediaPath, CancellationToken cancellationToken, int probeGeneration)
    {
        // Runs the same tool a second time, with only an input argument, and reads the duration
        // from the text it writes to standard error.
        ProcessStartInfo psiProbe=new ProcessStartInfo
        {
            FileName=executablePath,
            UseShellExecute=false,
            CreateNoWindow=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true
        };
        psiProbe.ArgumentList.Add(StringTable.FfmpegHideBannerOption());
        psiProbe.ArgumentList.Add(StringTable.FfmpegInputOption());
        psiProbe.ArgumentList.Add(mediaPath);
        try
        {
            using Process? probe=Process.Start(psiProbe);
            if (probe!=null)
            {
                string stderr=await probe.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                await probe.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                Match match=Regex.Match(stderr, StringTable.CameraPreviewDurationRegex());
                // A result from a probe whose decoder has since been stopped or replaced is
                // dropped.
                if (match.Success&&probeGeneration==Volatile.Read(in generation))
                {
                    // Groups 1 to 3 are parsed as hours, minutes and seconds; for example "01",
                    // "02" and "03.5" give 1h 2m 3.5s.
                    TimeSpan ts=TimeSpan.FromHours(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))+TimeSpan.FromMinutes(double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))+TimeSpan.FromSeconds(double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));
                    lock (sync)
                    {
                        duration=ts;
                    }

                    DurationReady?.Invoke(ts);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task ReadFramesAsync(Process process, CancellationToken cancellationToken, int readerGeneration)
    {
        // Every frame is exactly this many bytes, so the decoder output must be set to match this
        // size.
        int frameSize=VirtualCameraOutputService.FrameBytes;
        byte[] buf=new byte[frameSize];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                int off=0;
                // A pipe read can return fewer bytes than asked for, so reads repeat until the
                // whole frame is filled.
                while (off<frameSize&&!cancellationToken.IsCancellationRequested)
                {
                    int n=await process.StandardOutput.BaseStream.ReadAsync(buf.AsMemory(off, frameSize-off), cancellationToken).ConfigureAwait(false);
                    if (n==0)
                    {
                        break;
                    }

                    off+=n;
                }

                // A short final chunk means the stream ended; the partial frame is dropped and
                // never raised.
                if (off<frameSize)
                {
                    break;
                }

                // The same buffer is passed every time and is overwritten by the next frame, so
                // handlers must copy the data before returning.
                BgrFrameReady?.Invoke(buf);
            }

            // End of stream counts as end of media only if this run was not cancelled or replaced;
            // stopping the clock freezes Position at the point where playback ended.
            if (!cancellationToken.IsCancellationRequested&&readerGeneration==Volatile.Read(in generation))
            {
                lock (sync)
                {
                    playClock?.Stop();
                }

                MediaEnded?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors caused by StopDecoder killing the process are not reported.
            if (!cancellationToken.IsCancellationRequested)
            {
                Failed?.Invoke(ex.Message);
            }
        }
    }

    private void StopDecoder()
    {
        Process? dec;
        CancellationTokenSource? cts;
        lock (sync)
        {
            // Bumping the generation here makes any reader or probe still running ignore its own
            // late completion.
            Interlocked.Increment(ref generation);
            dec=decoderProcess;
            cts=decoderCancellation;
            decoderProcess=null;
            decoderCancellation=null;
            playClock?.Stop();
        }

        // Cancel and Kill run outside the lock, so the tasks they wake cannot deadlock when they
        // take the lock again.
        cts?.Cancel();
        try
        {
            // Kills the whole process tree; an exception here, for example from a process that has
            // already exited, is ignored.
            dec?.Kill(true);
        }
        catch
        {
        }

        dec?.Dispose();
        cts?.Dispose();
    }

    public void Dispose()
    {
        // Clears the path and duration as well, so the object is left the same as before any
        // Start.
        Stop(true);
    }
}
