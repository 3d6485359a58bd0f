/*
 * Captures input as 48 kHz float32 stereo into a one-second shared buffer, mixes it with
 * background music through BgmSampleProvider and plays the result to the cable output device
 * through ResilientPlayer. StartCore builds the chain in order (recorder, buffer, music provider,
 * channel mapper, player, watchdog), and its local closures keep the buffer statistics. Capture
 * stops trigger a bounded restart loop, and a polling watchdog asks the player to recover when
 * output stops reading or stays silent. Stop is the single teardown path, used by start failures,
 * failed recovery and exhausted restarts alike, and only its first caller does the work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Audio;
using Localization;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace AudioBridge;

/// <summary>
/// 録音入力を 48kHz / float32 / ステレオのバッファに溜め、BGM とミックスして仮想ケーブル出力へ流す。
/// 入力停止時は録音を再起動し、出力が止まった / 無音になった時はプレイヤーを復旧させる。
/// </summary>
public sealed class VirtualCableBridge : IAudioMonitor
{
    private AudioRecorder? _recorder;
    private ResilientPlayer? _player;
    private BgmSampleProvider? _bgmProvider;
    private bool _bgmEnabled;
    private float _bgmVolume;
    /// <summary>
    /// UTC ticks of the last non-empty input chunk, written and read with Interlocked because
    /// capture callbacks and the InputStreamStalled check run on different threads.
    /// </summary>
    private long _lastInputTicks;
    /// <summary>
    /// 0 or 1 guard, so only one RestartCaptureAsync loop runs at a time when several capture stops
    /// arrive together.
    /// </summary>
    private int _restarting;
    private CancellationTokenSource? _watchdogCts;
    /// <summary>
    /// Backing store for OutputMode, kept as an int so Volatile reads and writes can be used across
    /// threads.
    /// </summary>
    private int _outputMode;
    private bool _running;
    private IReadOnlyList<string> _bgmTracks = Array.Empty<string>();
    private float _bgmTrackVolume = 0.01f;

    public event Action<string>? LogOutput;
    public event Action? Stopped;
    public event Action<float>? PeakLevel;
    public event Action<float>? InputLevel;
    public event Action<string>? CableStateChanged;
    public event Action<long>? BufferOverflowRecovered;

    public bool IsRunning => _running;

    /// <summary>
    /// Before start or after Stop there is no provider, so this reports zero levels together with
    /// the last volume stored by SetBgmState.
    /// </summary>
    public BgmMeterSnapshot BgmStatus => _bgmProvider?.BgmStatus ?? new BgmMeterSnapshot(0f, 0f, 0f, _bgmVolume);

    // 入力が 2 秒以上届いていなければ停滞とみなす。
    public bool InputStreamStalled =>
        _running && _recorder != null &&
        DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastInputTicks) > 20_000_000L;

    public bool HasInputData => _recorder?.HasReceivedData ?? false;

    public bool HasRecentOutputSignal => _bgmProvider?.HasRecentOutputSignal ?? false;

    public bool HasMediaSource => _bgmProvider?.HasMediaSource ?? false;

    public PlaybackState OutputPlaybackState => _player?.PlaybackState ?? PlaybackState.Stopped;

    public bool IsOutputPlaying => OutputPlaybackState == PlaybackState.Playing;

    public Level OutputMode
    {
        // The ChannelMapper lambda reads this property, so a mode set here reaches the running
        // output without rebuilding the chain.
        get => (Level)Volatile.Read(ref _outputMode);
        set => Volatile.Write(ref _outputMode, (int)value);
    }

    public void SetOutputMode(Level mode)
    {
        OutputMode = mode;
    }

    public void SetBgmState(bool enabled, float volume)
    {
        // The values are stored as well as forwarded, so a call made before start is applied to
        // the provider that StartCore creates later.
        _bgmEnabled = enabled;
        _bgmVolume = volume;
        _bgmProvider?.SetEnabled(enabled, volume);
    }

    public void ClearBgmTracks(IReadOnlyList<string> paths, float volume)
    {
        _bgmTracks = Array.Empty<string>();
        _bgmTrackVolume = 0f;
        _bgmProvider?.LoadLoopFiles(null, 0f);
    }

    public void SetBgmVolume(float volume)
    {
        // Volume is clamped to 0–2, so for example 3.5 is stored and sent as 2 and -1 as 0.
        _bgmTrackVolume = Math.Clamp(volume, 0f, 2f);
        _bgmProvider?.SetVolume(_bgmTrackVolume);
    }

    public void Start()
    {
        StartOnDevice(null);
    }

    public void StartOnDevice(int? deviceNumber)
    {
        StartCapture(deviceNumber, false);
    }

    public void StartCapture(int? deviceNumber, bool bgmOnly = false)
    {
        if (_running) return;

        // Starts at the device stage and is moved forward by StartCore's callback, so the wrapped
        // exception names the last stage reached: Device, Capture, Engine or Output.
        Grade lastState = Grade.Device;
        try
        {
            StartCore(deviceNumber, bgmOnly, state => lastState = state);
        }
        catch (Exception ex)
        {
            StartupException error = StartupException.Create(ex, lastState);
            AppLog.Write(StringTable.CableBridgeTag(), error);
            // Tears down whatever was partly built. Errors from Stop are swallowed so the wrapped
            // startup error is the one thrown; a second Stop after StartCore's own cleanup returns
            // at once.
            try { Stop(); } catch { }
            throw error;
        }
    }

    private void StartCore(int? deviceNumber, bool bgmOnly, Action<Grade> reportState)
    {
        if (_running) return;

        int sampleRate = 48000;
        RaiseLog(StringTable.CableBridgeStarting());

        // The device is opened only to read its name and mix channel count for logging, then
        // disposed; output itself is opened by name through ResilientPlayer.
        MMDevice? device = AudioDeviceHelper.FindRenderDeviceByName(StringTable.CableOutputDeviceName());
        if (device == null)
            throw new InvalidOperationException(StringTable.CableBridgeDeviceNotFound());

        string deviceName = device.FriendlyName;
        int channels = Math.Max(1, device.AudioClient.MixFormat.Channels);
        RaiseLog($"{StringTable.CableBridgeOutputChannelsPrefix()}{channels}{StringTable.CableBridgeOutputChannelsSuffix()}");
        device.Dispose();
        RaiseLog(StringTable.CableOutputStarted());

        WaveFormat format = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
        // BufferLength is sampleRate × BlockAlign = 48000 × 8 = 384000 bytes, one second of stereo
        // float audio.
        var buffer = new BufferedWaveProvider(format)
        {
            BufferLength = sampleRate * format.BlockAlign,
            DiscardOnBufferOverflow = true,
            ReadFully = false,
        };
        object bufferLock = new object();
        // Throwaway target for bytes read out to discard old audio; it starts at 192000 bytes and
        // is enlarged inside the lock when a larger drop is needed.
        byte[] scratch = new byte[sampleRate * 4];
        int discardCount = 0;
        long chunkCount = 0L;
        long totalBytes = 0L;
        long totalFrames = 0L;
        long discardedBytes = 0L;
        long overflowEvents = 0L;
        int peakBufferedBytes = 0;
        DateTime lastReport = DateTime.Now;

        var recorder = new AudioRecorder(new RecorderOptions
        {
            CanonicalSampleRate = sampleRate,
            TargetSampleRate = sampleRate,
            BufferMilliseconds = 50,
            PreferredDeviceNumber = deviceNumber,
            OutputFloat32Stereo = true,
        });
        recorder.DataAvailable += OnDataAvailable;
        recorder.RecordingStopped += OnRecordingStopped;
        _recorder = recorder;
        // _running is set before the try so the Stop in its catch block performs teardown instead
        // of returning early.
        _running = true;

        try
        {
            Interlocked.Exchange(ref _lastInputTicks, DateTime.UtcNow.Ticks);
            // In music-only mode with tracks loaded, the recorder is disposed and _recorder left
            // null, so InputStreamStalled stays false and RestartCaptureAsync returns without
            // acting.
            if (bgmOnly && _bgmTracks.Count > 0)
            {
                RaiseLog(StringTable.CableBridgeBgmOnlyMode());
                AppLog.Write(StringTable.CableBridgeTag(), StringTable.CableBridgeMicCaptureSkipped());
                _recorder.Dispose();
                _recorder = null;
            }
            else
            {
                reportState(Grade.Capture);
                _recorder.Start();
                RaiseLog(StringTable.MicCaptureStarted());
            }

            AppLog.Write(
                StringTable.CableBridgeTag(),
                $"{StringTable.CableBridgeCaptureFormatPrefix()}{_recorder?.FormatInfo?.Describe() ?? StringTable.CableBridgeNotCapturing()}{StringTable.DeviceSeparator()}{deviceName}{StringTable.CableBridgeFormatLogSuffix()}");
            reportState(Grade.Engine);

            // The provider is given the same buffer and lock object that WriteToBuffer holds while
            // changing the buffer.
            _bgmProvider = new BgmSampleProvider(buffer, sampleRate, RaiseLog, bufferLock, null, 0f, 2);
            _bgmProvider.SetEnabled(_bgmEnabled, _bgmVolume);
            RaiseLog(StringTable.CableBridgeEffectChainReady());

            IWaveProvider output = new ChannelMapper(_bgmProvider, 2, () => OutputMode);
            _player = new ResilientPlayer(StringTable.CableOutputDeviceName(), output, 250, 500, null);
            _player.LogOutput += message => AppLog.Write(StringTable.CableBridgeTag(), message);
            _player.Recovering += () => CableStateChanged?.Invoke(StringTable.CableStateRecovering());
            _player.Recovered += () =>
            {
                CableStateChanged?.Invoke(StringTable.CableStateActive());
                RaiseLog(StringTable.CableBridgeOutputRecovered());
            };
            _player.RecoveryFailed += OnRecoveryFailed;
            _bgmProvider.OutputLevel += level => PeakLevel?.Invoke(level);

            reportState(Grade.Output);
            _player.Start();
            // The watchdog starts only after the player so its first polls see a started player.
            StartWatchdog(_player, _bgmProvider);
            CableStateChanged?.Invoke(StringTable.CableStateActive());
        }
        catch
        {
            Stop();
            throw;
        }

        RaiseLog(StringTable.CableBridgeStarted());

        // Keeps latency bounded: at 384000 bytes per second the high-water mark is 99840 bytes
        // (260 ms) and the target is 46080 bytes (120 ms). With 120000 bytes buffered and a
        // 19200-byte (50 ms) chunk arriving, 73920 of the oldest bytes are dropped to reach the
        // target, leaving 65280 after the add.
        void WriteToBuffer(byte[] data, int count)
        {
            if (count <= 0) return;

            int bytesPerSecond = format.AverageBytesPerSecond;
            int highWaterBytes = bytesPerSecond * 260 / 1000;
            int targetBytes = bytesPerSecond * 120 / 1000;
            int offset = 0;
            // A single chunk at least as large as the whole buffer is cut to at most the target
            // size, rounded down to an even byte count and taken from the end of the data array.
            if (count >= buffer.BufferLength)
            {
                count = Math.Min(count, targetBytes) & -2;
                offset = Math.Max(0, data.Length - count);
            }

            lock (bufferLock)
            {
                int buffered = buffer.BufferedBytes;
                if (buffered > highWaterBytes || buffered + count > buffer.BufferLength)
                {
                    int toTarget = Math.Max(0, buffered - targetBytes);
                    int toFit = Math.Max(0, buffered + count - buffer.BufferLength);
                    // The larger of the two needs wins: draining down to the target, or making
                    // room for this chunk.
                    int drop = Math.Max(toTarget, toFit) & -2;
                    if (drop > 0)
                    {
                        if (scratch.Length < drop)
                            scratch = new byte[drop];
                        int dropped = buffer.Read(scratch, 0, drop);
                        discardCount++;
                        discardedBytes += dropped;
                    }
                }

                try
                {
                    buffer.AddSamples(data, offset, count);
                }
                catch (InvalidOperationException)
                {
                    overflowEvents++;
                    BufferOverflowRecovered?.Invoke(overflowEvents);

                    int excess = Math.Max(0, buffer.BufferedBytes - targetBytes) & -2;
                    if (excess > 0)
                    {
                        if (scratch.Length < excess)
                            scratch = new byte[excess];
                        discardedBytes += buffer.Read(scratch, 0, excess);
                    }

                    int accepted = Math.Max(0, Math.Min(count, buffer.BufferLength - buffer.BufferedBytes)) & -2;
                    if (accepted > 0)
                        buffer.AddSamples(data, offset, accepted);

                    AppLog.Write(
                        StringTable.CableBridgeTag(),
                        $"{StringTable.OverflowLogPrefix()}{buffer.BufferedBytes}{StringTable.OverflowLogIncoming()}{count}{StringTable.OverflowLogAccepted()}{accepted}");
                }

                peakBufferedBytes = Math.Max(peakBufferedBytes, buffer.BufferedBytes);
            }
        }

        void OnDataAvailable(byte[] data, int count)
        {
            if (count > 0)
                Interlocked.Exchange(ref _lastInputTicks, DateTime.UtcNow.Ticks);

            chunkCount++;
            totalBytes += count;
            // A stereo float32 frame is 8 bytes, so a 19200-byte chunk counts as 2400 frames.
            totalFrames += count / 8;
            InputLevel?.Invoke(ComputePeak(data, count));
            WriteToBuffer(data, count);

            // Statistics are logged and then reset every 30 seconds, so each report covers one
            // window; for example 46080 buffered bytes appear as 120 ms.
            if ((DateTime.Now - lastReport).TotalSeconds >= 30d)
            {
                lastReport = DateTime.Now;
                int bytesPerSecond = format.AverageBytesPerSecond;
                int buffered;
                // The buffer is read under the same lock WriteToBuffer uses, so the value is not
                // taken in the middle of a drop or add.
                lock (bufferLock)
                {
                    buffered = buffer.BufferedBytes;
                }
                string bgmStats = _bgmProvider?.GetStats() ?? StringTable.NoBgmStats();

                AppLog.Write(
                    StringTable.CableBridgeTag(),
                    $"{StringTable.StatsLogChunks()}{chunkCount}" +
                    $"{StringTable.StatsLogBytes()}{totalBytes}" +
                    $"{StringTable.StatsLogFrames()}{totalFrames}" +
                    $"{StringTable.StatsLogBufferedMs()}{buffered * 1000 / Math.Max(1, bytesPerSecond)}" +
                    $"{StringTable.StatsLogPeakMs()}{peakBufferedBytes * 1000 / Math.Max(1, bytesPerSecond)}" +
                    $"{StringTable.StatsLogDiscards()}{discardCount}" +
                    $"{StringTable.StatsLogDiscardedMs()}{discardedBytes * 1000L / Math.Max(1, bytesPerSecond)}" +
                    $"{StringTable.StatsLogOverflows()}{overflowEvents}" +
                    $"{StringTable.StatsLogBgm()}{bgmStats}");
                RaiseLog(StringTable.StatsSummary());

                chunkCount = 0L;
                totalBytes = 0L;
                totalFrames = 0L;
                discardCount = 0;
                discardedBytes = 0L;
                overflowEvents = 0L;
                peakBufferedBytes = 0;
            }
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Capture stops that arrive once the bridge is no longer running are ignored, so they do
        // not start a restart.
        if (!_running) return;

        RaiseLog(e.Exception != null ? StringTable.CaptureStoppedWithError() : StringTable.CaptureStopped());
        // Fire-and-forget: the returned task is not awaited, and RestartCaptureAsync does its own
        // logging and gives up by calling Stop.
        _ = RestartCaptureAsync();
    }

    private void OnRecoveryFailed(Exception ex)
    {
        CableStateChanged?.Invoke(StringTable.LogKindError());
        RaiseLog(StringTable.CableBridgeOutputRecoveryFailed());
        AppLog.Write(StringTable.CableBridgeTag(), StringTable.OutputRecoveryFailedLogPrefix() + ex.GetBaseException().Message);
        // Stop is queued on the thread pool instead of running inside the player's failure
        // handler.
        Task.Run(Stop);
    }

    private static float ComputePeak(byte[] data, int count)
    {
        float peak = 0f;
        // Only whole 4-byte floats are scanned, and non-finite samples are skipped; samples 0.2,
        // -0.7 and NaN give a peak of 0.7, and values above 1 are clamped to 1.
        int length = Math.Min(count, data.Length) & -4;
        for (int i = 0; i < length; i += 4)
        {
            float sample = BitConverter.ToSingle(data, i);
            if (float.IsFinite(sample))
                peak = Math.Max(peak, MathF.Abs(sample));
        }
        return Math.Clamp(peak, 0f, 1f);
    }

    public void Stop()
    {
        // Only the caller that flips _running from true to false goes on, which makes repeated or
        // concurrent calls harmless.
        if (!Interlocked.Exchange(ref _running, false)) return;

        // The watchdog is cancelled first, so it stops polling before the player it watches is
        // stopped and disposed.
        CancellationTokenSource? cts = Interlocked.Exchange(ref _watchdogCts, null);
        try { cts?.Cancel(); } catch { }
        try { cts?.Dispose(); } catch { }
        try { _recorder?.Stop(); } catch { }
        try { _player?.Stop(); } catch { }

        _recorder?.Dispose();
        _recorder = null;
        _player?.Dispose();
        _player = null;
        _bgmProvider?.Dispose();
        _bgmProvider = null;

        RaiseLog(StringTable.CableBridgeStopped());
        Stopped?.Invoke();
    }

    private async Task RestartCaptureAsync()
    {
        if (Interlocked.Exchange(ref _restarting, 1) != 0) return;

        try
        {
            // Up to three attempts, each waiting 120, 240 and then 360 ms between stop and start,
            // with another 250 × attempt ms after a failed attempt; the loop also ends as soon as
            // the bridge stops.
            for (int attempt = 1; attempt <= 3 && _running; attempt++)
            {
                try
                {
                    AudioRecorder? recorder = _recorder;
                    if (recorder == null) return;

                    recorder.Stop();
                    await Task.Delay(120 * attempt);
                    if (!_running) return;

                    recorder.Start();
                    // The stall clock is reset so InputStreamStalled does not fire right after a
                    // successful restart.
                    Interlocked.Exchange(ref _lastInputTicks, DateTime.UtcNow.Ticks);
                    AppLog.Write(StringTable.CableBridgeTag(), $"{StringTable.MicCaptureRestartedAttemptPrefix()}{attempt}");
                    RaiseLog(StringTable.MicReconnected());
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Write(
                        StringTable.CableBridgeTag(),
                        $"{StringTable.MicRestartFailedAttemptPrefix()}{attempt}{StringTable.MicRestartFailedAttemptMiddle()}{ex.GetType().Name}");
                    await Task.Delay(250 * attempt);
                }
            }

            // After three failed attempts with the bridge still running, the whole bridge is
            // stopped instead of running without input.
            if (_running)
            {
                RaiseLog(StringTable.CableBridgeMicRestartGaveUp());
                Stop();
            }
        }
        finally
        {
            // Reached on every exit, including the early returns, so later capture stops can start
            // a new restart loop.
            Interlocked.Exchange(ref _restarting, 0);
        }
    }

    private void RaiseLog(string message)
    {
        LogOutput?.Invoke(message);
    }

    private void StartWatchdog(ResilientPlayer player, BgmSampleProvider source)
    {
        // The new token source is swapped in atomically, and any earlier watchdog is cancelled so
        // only one loop runs.
        CancellationTokenSource? previous = Interlocked.Exchange(ref _watchdogCts, new CancellationTokenSource());
        try { previous?.Cancel(); } catch { }
        try { previous?.Dispose(); } catch { }

        CancellationTokenSource? cancellation = _watchdogCts;
        // A concurrent Stop may already have taken and cleared the source; in that case no
        // watchdog is started.
        if (cancellation == null) return;

        Task.Run(() => MonitorOutputAsync(cancellation, player, source), cancellation.Token);
    }

    private async Task MonitorOutputAsync(CancellationTokenSource cancellation, ResilientPlayer player, BgmSampleProvider source)
    {
        DateTime? silentSince = null;
        try
        {
            // The loop also ends when the player or provider it was given has been replaced or
            // cleared, so an old watchdog cannot act on a newer chain.
            while (!cancellation.Token.IsCancellationRequested &&
                   _running &&
                   ReferenceEquals(_player, player) &&
                   ReferenceEquals(_bgmProvider, source))
            {
                await Task.Delay(100, cancellation.Token);

                // Nothing is judged until the player is playing and the provider has been read at
                // least once.
                if (player.PlaybackState != PlaybackState.Playing || !source.HasRead)
                {
                    silentSince = null;
                }
                else if (source.MillisecondsSinceLastRead >= 750L)
                {
                    // 出力側が読み出しに来ていない。
                    silentSince = null;
                    if (player.TryRecover(StringTable.CableBridgeOutputNotReadingReason()))
                    {
                        AppLog.Write(StringTable.CableBridgeTag(), StringTable.CableBridgeOutputStallLog());
                        RaiseLog(StringTable.CableBridgeOutputStallRecovering());
                    }
                }
                else if (source.HasRecentOutputSignal && player.TryGetPeakLevel(out float peak) && peak <= 0.0001f)
                {
                    // 信号を渡しているのに出力が 3 秒以上無音。
                    silentSince ??= DateTime.UtcNow;
                    if ((DateTime.UtcNow - silentSince.Value).TotalSeconds >= 3d &&
                        player.TryRecover(StringTable.CableBridgeOutputSilentReason()))
                    {
                        AppLog.Write(StringTable.CableBridgeTag(), StringTable.CableBridgeOutputSilentLog());
                        RaiseLog(StringTable.CableBridgeOutputSilentRecovering());
                        silentSince = null;
                    }
                }
                else
                {
                    silentSince = null;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other error ends only the watchdog; it is logged by type name, and playback is
            // left running.
            AppLog.Write(StringTable.CableBridgeTag(), StringTable.CableBridgeMonitorErrorPrefix() + ex.GetType().Name);
        }
    }

    public void Reset()
    {
        // Resetting is the same as stopping; a later Start rebuilds the whole chain.
        Stop();
    }
}
