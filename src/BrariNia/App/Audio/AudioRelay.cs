/*
 * Relays microphone audio to a virtual cable render device. Capture packets are level-metered,
 * gain-adjusted in 16-bit mode or passed through in 32-bit float mode, and queued in a shared
 * one-second buffer. A level meter reads that buffer for playback through a player that can
 * recover itself. Start builds the chain in stages and fills the buffer before output begins. A
 * background monitor and a retry routine restart capture when data stalls or the default
 * microphone changes. Stop tears everything down and can be called from any of these paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using NAudio.Wave;

namespace App.Audio
{
    public sealed class AudioRelay : IDisposable
    {
        private const int CompatSampleRate = 44100;
        private const int FloatSampleRate = 48000;
        private const int FramesPerBuffer = 512;

        private AudioRecorder? recorder;
        private ResilientPlayer? player;
        private LevelMeterProvider? meter;
        private bool running;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked so that only one RecoverAsync run is active at a
        /// time.
        /// </summary>
        private int recovering;
        /// <summary>
        /// Owned by the current monitor loop; replaced by StartMonitor and cancelled by Stop.
        /// </summary>
        private CancellationTokenSource? monitorCts;

        public bool IsRunning => running;

        public event Action<string>? LogOutput;

        public event Action? Stopped;

        /// <summary>
        /// Raised with the level the meter reports for output; InputLevel below is raised once per
        /// capture packet from ComputeLevel.
        /// </summary>
        public event Action<float>? PeakLevel;

        public event Action<float>? InputLevel;

        public bool HasRecentOutputSignal => meter?.HasRecentOutputSignal ?? false;

        public bool HasInputData => recorder?.HasReceivedData ?? false;

        public void Start(
            Choice targetFormat = Choice.Compatible,
            int? preferredDeviceNumber = null)
        {
            // A second Start while running does nothing; it does not switch format or device.
            if (running)
            {
                return;
            }

            // The callback passed to StartCore moves this through Engine, Capture and Output, so a
            // failure is wrapped with the last stage reached.
            var stage = Grade.Device;
            try
            {
                StartCore(targetFormat, preferredDeviceNumber, s => stage = s);
            }
            catch (Exception ex)
            {
                var failure = StartupException.Create(ex, stage);
                AppLog.Write(StringTable.AudioEngineLogCategory(), failure);
                // Stop tears down whatever was built before the failure; its own errors are
                // swallowed so the wrapped original is the one thrown.
                try { Stop(); } catch { }
                throw failure;
            }
        }

        private void StartCore(
            Choice targetFormat,
            int? preferredDeviceNumber,
            Action<Grade> stageChanged)
        {
            if (running)
            {
                return;
            }

            var sampleRate = targetFormat == Choice.HighFidelity ? FloatSampleRate : CompatSampleRate;
            var bytesPerSample = targetFormat == Choice.HighFidelity ? 4 : 2;
            // For float output this is one 512-frame buffer rounded up: 512*1000/48000 = 10.67, so
            // 11 ms. Compatible mode uses a fixed 93 ms.
            var bufferMilliseconds = targetFormat == Choice.HighFidelity
                ? (int)Math.Ceiling(FramesPerBuffer * 1000d / sampleRate)
                : 93;

            Log(StringTable.RelayStarting());

            // The device is looked up only to confirm it exists and to read its name for the start
            // log; it is disposed at once.
            var device = AudioDeviceHelper.FindRenderDeviceByName(StringTable.DouyinCableDeviceName());
            if (device == null)
            {
                throw new InvalidOperationException(StringTable.RelayCableNotFound());
            }

            var deviceName = device.FriendlyName;
            device.Dispose();

            var format = targetFormat == Choice.HighFidelity
                ? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1)
                : new WaveFormat(sampleRate, 16, 1);
            // Holds one second of audio (44100*2 = 88200 bytes, or 48000*4 = 192000). With
            // ReadFully off, reads return only buffered bytes rather than padding with silence.
            var buffer = new BufferedWaveProvider(format)
            {
                BufferLength = sampleRate * bytesPerSample,
                DiscardOnBufferOverflow = true,
                ReadFully = false
            };
            // Guards the buffer between the capture callback, the level meter and
            // WaitForPrebuffer.
            var bufferLock = new object();
            // Throwaway target for discarded bytes, sized for two seconds and grown if a drop is
            // larger.
            var scratch = new byte[sampleRate * bytesPerSample * 2];
            long packetCount = 0;
            long totalBytes = 0;
            long dropEvents = 0;
            long bytesDropped = 0;
            long addFailures = 0;
            var peakBuffered = 0;
            DateTime lastReport = DateTime.Now;
            float agcGain = 1f;
            float boostGain = 1f;
            var outputBuffer = Array.Empty<byte>();

            // The stream is mono, so one sample is one frame: 7 bytes become 6 in 16-bit mode and
            // 4 in float mode.
            int AlignToFrame(int count)
            {
                return count - count % bytesPerSample;
            }

            // Keeps latency near 220 ms. In compatible mode target is 19404 bytes and high water
            // 37044. With 40000 buffered and 8820 incoming, excess is 40000-19404 = 20596 and
            // overflow is 0, so 20596 of the oldest bytes are read away, leaving 220 ms.
            void EnqueueSamples(byte[] data, int count)
            {
                if (count <= 0)
                {
                    return;
                }

                var bytesPerSecond = sampleRate * bytesPerSample;
                var targetBytes = bytesPerSecond * 220 / 1000;
                var highWater = bytesPerSecond * 420 / 1000;
                var offset = 0;
                // A packet as large as the whole buffer is cut to at most the 220 ms target,
                // frame-aligned.
                if (count >= buffer.BufferLength)
                {
                    count = AlignToFrame(Math.Min(count, targetBytes));
                    offset = Math.Max(0, data.Length - count);
                }

                lock (bufferLock)
                {
                    var buffered = buffer.BufferedBytes;
                    if (buffered > highWater || buffered + count > buffer.BufferLength)
                    {
                        var excess = Math.Max(0, buffered - targetBytes);
                        var overflow = Math.Max(0, buffered + count - buffer.BufferLength);
                        var toDrop = AlignToFrame(Math.Max(excess, overflow));
                        if (toDrop > 0)
                        {
                            if (scratch.Length < toDrop)
                            {
                                scratch = new byte[toDrop];
                            }

                            var read = buffer.Read(scratch, 0, toDrop);
                            dropEvents++;
                            bytesDropped += read;
                        }
                    }

                    try
                    {
                        buffer.AddSamples(data, offset, count);
                    }
                    catch (InvalidOperationException)
                    {
                        addFailures++;
                        var toDrop = AlignToFrame(Math.Max(0, buffer.BufferedBytes - targetBytes));
                        if (toDrop > 0)
                        {
                            if (scratch.Length < toDrop)
                            {
                                scratch = new byte[toDrop];
                            }

                            var read = buffer.Read(scratch, 0, toDrop);
                            dropEvents++;
                            bytesDropped += read;
                        }

                        var accepted = AlignToFrame(Math.Max(0, Math.Min(count, buffer.BufferLength - buffer.BufferedBytes)));
                        if (accepted > 0)
                        {
                            buffer.AddSamples(data, offset, accepted);
                        }

                        AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.RelayOverflowLogPrefix() + buffer.BufferedBytes + StringTable.RelayOverflowLogIncoming() + count + StringTable.RelayOverflowLogAccepted() + accepted);
                    }

                    // Peak fill is tracked for the 30-second stats report.
                    peakBuffered = Math.Max(peakBuffered, buffer.BufferedBytes);
                }
            }

            var capture = new AudioRecorder(new RecorderOptions
            {
                CanonicalSampleRate = sampleRate,
                TargetSampleRate = sampleRate,
                UseStrictAverageDownmix = true,
                UseLiveStereoMicProtection = false,
                OutputFloat32Mono = targetFormat == Choice.HighFidelity,
                UseAdaptiveInputChannelSelection = targetFormat == Choice.HighFidelity,
                MaxDownmixChannels = 2,
                BufferMilliseconds = targetFormat == Choice.HighFidelity ? bufferMilliseconds : 50,
                PreferredDeviceNumber = preferredDeviceNumber
            });
            capture.DataAvailable += (data, bytesRecorded) =>
            {
                packetCount++;
                totalBytes += bytesRecorded;
                InputLevel?.Invoke(ComputeLevel(data, bytesRecorded, targetFormat == Choice.HighFidelity));

                // Every 30 seconds, counters are reported in milliseconds of audio,
                // bytes*1000/bytesPerSecond, then reset. With 88200 bytes/s, 882000 dropped bytes
                // log as 10000 ms.
                if ((DateTime.Now - lastReport).TotalSeconds >= 30)
                {
                    lastReport = DateTime.Now;
                    int bytesPerSecond = sampleRate * bytesPerSample;
                    var stats = meter?.ReportAndReset() ?? StringTable.RelayNoOutputStats();
                    AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.RelayStatsLogPackets() + packetCount + StringTable.RelayStatsLogInputMs() + (totalBytes * 1000 / Math.Max(1, bytesPerSecond)) + StringTable.RelayStatsLogDiscards() + dropEvents + StringTable.RelayStatsLogDiscardedMs() + (bytesDropped * 1000 / Math.Max(1, bytesPerSecond)) + StringTable.RelayStatsLogWriteFailures() + addFailures + StringTable.RelayStatsLogPeakMs() + ((peakBuffered * 1000) / Math.Max(1, bytesPerSecond)) + StringTable.AudioLogFieldSeparator() + stats);
                    Log(StringTable.RelayRunningNormally());

                    packetCount = 0;
                    totalBytes = 0;
                    dropEvents = 0;
                    bytesDropped = 0;
                    addFailures = 0;
                    peakBuffered = 0;
                }

                // Float packets are queued unchanged; gain control below applies only to 16-bit
                // data.
                if (targetFormat == Choice.HighFidelity)
                {
                    EnqueueSamples(data, bytesRecorded);
                    return;
                }

                if (outputBuffer.Length < bytesRecorded)
                {
                    outputBuffer = new byte[bytesRecorded];
                }

                // An odd trailing byte is excluded from the math and copied through unchanged
                // below.
                var evenBytes = bytesRecorded & ~1;
                var sampleCount = Math.Max(1, evenBytes / 2);
                double sumSquares = 0d;
                for (var x = 0; x < evenBytes; x += 2)
                {
                    var value = ((short)(data[x] | (data[x + 1] << 8))) / 32768f * 1f;
                    sumSquares += value * value;
                }

                var rms = MathF.Sqrt((float)(sumSquares / sampleCount));
                // The level is limited to 0.18 RMS: at 0.36 the target gain is 0.18/0.36 = 0.5,
                // clamped to 0.25..1.
                var targetAgc = rms > 0.18f
                    ? Math.Clamp(0.18f / Math.Max(rms, 1e-6f), 0.25f, 1f)
                    : 1f;
                // The gain moves 45% of the way toward a lower target per packet but only 4%
                // toward a higher one, so loud bursts are cut quickly and released slowly.
                agcGain += (targetAgc - agcGain) * (targetAgc < agcGain ? 0.45f : 0.04f);

                var compatMode = targetFormat == Choice.Compatible;
                // When the recorder has not reported its format, the source counts as stereo and
                // gets no forced mono boost.
                var sourceMono = compatMode && (capture.FormatInfo?.SourceChannels ?? 2) == 1;
                var targetBoost = 1f;
                // Quiet but non-silent input is raised toward 0.15 RMS: at 0.1 the target is 1.5,
                // capped at 1.85. Below 0.012 it is treated as noise and left at 1.
                if (compatMode && rms >= 0.012f && rms < 0.15f)
                {
                    targetBoost = Math.Clamp(0.15f / Math.Max(rms, 1e-6f), 1f, 1.85f);
                }

                if (sourceMono)
                {
                    targetBoost = Math.Max(targetBoost, 1.6f);
                }

                // Boost rises at 6% per packet and falls at 18%, the reverse of the AGC timing.
                boostGain += (targetBoost - boostGain) * (targetBoost > boostGain ? 0.06f : 0.18f);

                var gain = 1f * agcGain * boostGain;
                for (var x = 0; x < evenBytes; x += 2)
                {
                    var value = ((short)(data[x] | (data[x + 1] << 8))) * gain;
                    // Scaled samples are rounded and clamped to the 16-bit range before
                    // little-endian write-back, so high gain saturates rather than wraps.
                    var sample = (short)Math.Clamp((int)MathF.Round(value), short.MinValue, short.MaxValue);
                    outputBuffer[x] = (byte)(sample & 0xff);
                    outputBuffer[x + 1] = (byte)((sample >> 8) & 0xff);
                }

                if (evenBytes < bytesRecorded)
                {
                    outputBuffer[evenBytes] = data[evenBytes];
                }

                EnqueueSamples(outputBuffer, bytesRecorded);
            };
            // After Stop has cleared running, capture stopping is expected and ignored; otherwise
            // recovery is started without waiting.
            capture.RecordingStopped += (_, e) =>
            {
                if (!running)
                {
                    return;
                }

                Log(e.Exception != null
                    ? StringTable.RelayCaptureStoppedWithError()
                    : StringTable.RelayCaptureStopped());

                _ = RecoverAsync();
            };
            recorder = capture;
            stageChanged(Grade.Engine);

            var levelMeter = new LevelMeterProvider(buffer, sampleRate, targetFormat, bufferLock);
            meter = levelMeter;
            var output = new ResilientPlayer(
                StringTable.DouyinCableDeviceName(),
                levelMeter.ToWaveProvider(),
                bufferMilliseconds,
                100,
                null);
            player = output;
            output.LogOutput += message => AppLog.Write(StringTable.AudioEngineLogCategory(), message);
            output.Recovered += () =>
            {
                meter?.AddLatencyPadding();
                Log(StringTable.RelayOutputRecovered());
            };
            output.RecoveryFailed += e =>
            {
                Log(StringTable.RelayOutputRecoveryFailed());
                AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.OutputRecoveryFailedLogPrefix() + e.GetBaseException().Message);
                // Stop is run on the thread pool rather than inside the player's callback.
                _ = Task.Run(Stop);
            };
            levelMeter.OutputLevel += level => PeakLevel?.Invoke(level);

            // Running is set before capture starts so a RecordingStopped raised early triggers
            // recovery rather than being ignored.
            running = true;
            stageChanged(Grade.Capture);
            capture.Start();

            StartMonitor(capture, preferredDeviceNumber);

            AppLog.Write(
                StringTable.AudioEngineLogCategory(),
                StringTable.RelayStartedModePrefix() + targetFormat
                    + StringTable.AudioLogFieldSeparator() + (capture.FormatInfo?.Describe() ?? StringTable.RelayFormatUnknown())
                    + StringTable.RelayStartedLogDevice() + deviceName
                    + StringTable.RelayStartedLogBufferMs() + bufferMilliseconds);

            Log(StringTable.MicCaptureStarted());

            // Blocks the caller until about 180 ms is queued or 450 ms pass, so playback does not
            // start on an empty buffer.
            WaitForPrebuffer(buffer, bufferLock, sampleRate, bytesPerSample);

            stageChanged(Grade.Output);
            output.Start();

            Log(StringTable.CableOutputStarted());
            Log(StringTable.RelayReadyToGoLive());
        }

        public void Stop()
        {
            // Taking the old value lets repeated or concurrent Stop calls raise Stopped only once.
            var wasRunning = Interlocked.Exchange(ref running, false);

            // The monitor is cancelled first so it does not start a recovery on a recorder being
            // torn down.
            var cts = Interlocked.Exchange(ref monitorCts, null);
            try { cts?.Cancel(); } catch { }
            try { cts?.Dispose(); } catch { }

            // Devices are stopped before their references are cleared and disposed; each step's
            // errors are swallowed so the rest still run.
            try { recorder?.Stop(); } catch { }
            try { player?.Stop(); } catch { }

            var oldRecorder = Interlocked.Exchange(ref recorder, null);
            var oldPlayer = Interlocked.Exchange(ref player, null);
            var oldMeter = Interlocked.Exchange(ref meter, null);
            try { oldRecorder?.Dispose(); } catch { }
            try { oldPlayer?.Dispose(); } catch { }
            try { oldMeter?.Dispose(); } catch { }

            if (wasRunning)
            {
                Log(StringTable.RelayStopped());
                Stopped?.Invoke();
            }
        }

        private async Task RecoverAsync()
        {
            // A caller that finds recovery already running returns at once, which also covers the
            // RecordingStopped raised by capture.Stop below.
            if (Interlocked.Exchange(ref recovering, 1) != 0)
            {
                return;
            }

            try
            {
                // Up to three restarts. Before each start it waits 120, 240 or 360 ms; after a
                // failure it waits another 250, 500 or 750 ms. The loop ends early once Stop
                // clears running.
                for (var attempt = 1; attempt <= 3 && running; attempt++)
                {
                    try
                    {
                        var capture = recorder;
                        if (capture == null)
                        {
                            return;
                        }

                        capture.Stop();
                        await Task.Delay(120 * attempt);
                        if (!running)
                        {
                            return;
                        }

                        capture.Start();
                        AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.MicCaptureRestartedAttemptPrefix() + attempt);
                        Log(StringTable.MicReconnected());
                        return;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.MicRestartFailedAttemptPrefix() + attempt + StringTable.MicRestartFailedAttemptMiddle() + ex.GetType().Name);
                        await Task.Delay(250 * attempt);
                    }
                }

                // Three failed restarts stop the whole relay.
                if (running)
                {
                    Log(StringTable.RelayMicRestartGaveUp());
                    Stop();
                }
            }
            finally
            {
                Interlocked.Exchange(ref recovering, 0);
            }
        }

        private void StartMonitor(AudioRecorder capture, int? preferredDevice)
        {
            // A new token source replaces any earlier monitor's, which is cancelled so only one
            // loop runs.
            var previous = Interlocked.Exchange(ref monitorCts, new CancellationTokenSource());
            try { previous?.Cancel(); } catch { }
            try { previous?.Dispose(); } catch { }
            // Read back because a concurrent Stop may already have swapped the field to null.
            var cancellation = monitorCts;
            if (cancellation == null)
            {
                return;
            }

            // Only a relay with no preferred device number follows changes to the system default
            // microphone.
            _ = Task.Run(() => MonitorAsync(capture, preferredDevice == null, DateTime.UtcNow, cancellation.Token), cancellation.Token);
        }

        private async Task MonitorAsync(
            AudioRecorder capture,
            bool useDefaultDevice,
            DateTime startTime,
            CancellationToken token)
        {
            var nextDeviceCheck = DateTime.UtcNow.AddSeconds(2);

            try
            {
                // The loop ends once the relay stops, the token is cancelled or the recorder it
                // watches has been replaced.
                while (!token.IsCancellationRequested && running && ReferenceEquals(recorder, capture))
                {
                    await Task.Delay(100, token);
                    if (!running || token.IsCancellationRequested || !ReferenceEquals(recorder, capture))
                    {
                        break;
                    }

                    var sinceLastData = capture.MillisecondsSinceLastData;
                    // A stall is 700 ms with no first packet, or 350 ms since the last one once
                    // data has flowed.
                    var noDataYet = !capture.HasReceivedData && (DateTime.UtcNow - startTime).TotalMilliseconds >= 700;
                    var stalled = capture.HasReceivedData && sinceLastData >= 350;

                    var currentPlayer = player;
                    var currentMeter = meter;
                    // Output counts as stalled when the player reports Playing but the meter has
                    // not been read for 750 ms.
                    if (currentPlayer != null
                        && currentPlayer.PlaybackState == PlaybackState.Playing
                        && currentMeter != null
                        && currentMeter.MillisecondsSinceLastRead >= 750
                        && currentPlayer.TryRecover(StringTable.RelayOutputStalledReason()))
                    {
                        Log(StringTable.RelayOutputStallRecovering());
                    }

                    // The default microphone is checked every 2 seconds; a name mismatch restarts
                    // capture and skips this pass's stall check.
                    if (useDefaultDevice && DateTime.UtcNow >= nextDeviceCheck)
                    {
                        nextDeviceCheck = DateTime.UtcNow.AddSeconds(2);
                        using var defaultDevice = AudioDeviceHelper.SelectCaptureDevice(null, true);
                        var currentName = capture.FormatInfo?.DeviceName ?? string.Empty;
                        if (defaultDevice != null && !AudioDeviceHelper.NamesMatch(currentName, defaultDevice.FriendlyName))
                        {
                            AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.RelayDefaultMicChangedLog());
                            Log(StringTable.RelayMicSwitchReconnecting());
                            await RecoverAsync();
                            continue;
                        }
                    }

                    if (noDataYet || stalled)
                    {
                        AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.RelayMicDataStalledLog());
                        Log(StringTable.RelayMicNoDataReconnecting());
                        await RecoverAsync();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error is logged by type name only and ends monitoring for this run.
                AppLog.Write(StringTable.AudioEngineLogCategory(), StringTable.RelayMonitorErrorPrefix() + ex.GetType().Name);
            }
        }

        private static void WaitForPrebuffer(BufferedWaveProvider buffer, object bufferLock, int sampleRate, int bytesPerSample)
        {
            // 180 ms of audio: 44100*2*180/1000 = 15876 bytes in compatible mode.
            var targetBytes = sampleRate * bytesPerSample * 180 / 1000;
            var deadline = DateTime.UtcNow.AddMilliseconds(450);
            while (DateTime.UtcNow < deadline)
            {
                lock (bufferLock)
                {
                    if (buffer.BufferedBytes >= targetBytes)
                    {
                        break;
                    }
                }

                Thread.Sleep(10);
            }
        }

        private void Log(string message)
        {
            LogOutput?.Invoke(message);
        }

        /// <summary>
        /// Returns RMS doubled and clamped to 0..1, so an RMS of 0.25 reads 0.5 and anything from
        /// 0.5 up reads 1. Trailing bytes short of a whole sample are ignored.
        /// </summary>
        private static float ComputeLevel(byte[] data, int bytesRecorded, bool isFloat)
        {
            if (bytesRecorded <= 0)
            {
                return 0f;
            }

            double sumSquares = 0;
            int sampleCount;
            if (isFloat)
            {
                sampleCount = bytesRecorded / 4;
                for (var i = 0; i < sampleCount; i++)
                {
                    var sample = BitConverter.ToSingle(data, i * 4);
                    sumSquares += sample * sample;
                }
            }
            else
            {
                sampleCount = bytesRecorded / 2;
                for (var i = 0; i < sampleCount; i++)
                {
                    var offset = i * 2;
                    var sample = (short)(data[offset] | (data[offset + 1] << 8)) / 32768f;
                    sumSquares += sample * sample;
                }
            }

            // Fewer bytes than one sample yields zero samples, reported as silence.
            if (sampleCount == 0)
            {
                return 0f;
            }

            return Math.Clamp(MathF.Sqrt((float)(sumSquares / sampleCount)) * 2f, 0f, 1f);
        }

        /// <summary>
        /// Disposing only stops the relay, so disposing it again or stopping it later is harmless.
        /// </summary>
        public void Dispose() => Stop();
    }
}
