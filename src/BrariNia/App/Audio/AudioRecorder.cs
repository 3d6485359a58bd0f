/*
 * Captures microphone audio through NAudio and re-emits each captured block as 32-bit float mono,
 * 32-bit float stereo or 16-bit PCM mono, as the options choose. Start tries WASAPI shared mode
 * first and WaveIn second, collecting a message for each failed attempt, and throws if none
 * starts. Each device callback enters OnDataAvailable, which resamples by linear interpolation
 * inside the block and, for mono, either averages chosen input channels or mixes a canonical
 * stereo buffer with weights derived from the block's own statistics. Output arrays are reused
 * across callbacks. Stop or Dispose releases the device and resets the shared capture state.
 */
using Localization;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Audio
{
    internal sealed class AudioRecorder : IDisposable
    {
        /// <summary>
        /// Subformat GUID that IsFloatFormat compares with a WaveFormatExtensible's SubFormat to
        /// decide whether 32-bit samples are floats.
        /// </summary>
        private static readonly Guid FloatSubFormat = new Guid(StringTable.RecorderFloatSubFormatGuid());
        private readonly RecorderOptions _options;
        /// <summary>
        /// Active capture device; it is set by TryStartCapture just before StartRecording and
        /// cleared by Stop or by a failed start.
        /// </summary>
        private IWaveIn _waveIn;
        /// <summary>
        /// Format the device actually delivers. OnDataAvailable ignores buffers while this is null,
        /// so it must be assigned before recording starts.
        /// </summary>
        private WaveFormat _sourceFormat;
        /// <summary>
        /// Interleaved canonical-rate stereo floats. Like the two byte arrays below, it only grows,
        /// and it is reused on every callback.
        /// </summary>
        private float[] _canonicalBuffer = Array.Empty<float>();
        private byte[] _pcmBuffer = Array.Empty<byte>();
        private byte[] _floatBuffer = Array.Empty<byte>();
        /// <summary>
        /// Channels last picked by SelectInputChannels, sorted ascending, valid only while
        /// _selectedChannelSourceCount matches the current channel count.
        /// </summary>
        private int[] _selectedChannels = Array.Empty<int>();
        private int _selectedChannelSourceCount;
        /// <summary>
        /// Throttles the channel-selection log message to at most one every five seconds.
        /// </summary>
        private DateTime _lastChannelSelectionLog = DateTime.MinValue;
        private long _dataCallbackCount;
        /// <summary>
        /// UTC ticks of the most recent non-empty callback. Zero means no data since Start or Stop,
        /// and Interlocked keeps the 64-bit reads and writes atomic.
        /// </summary>
        private long _lastDataTicks;
        private bool _isRecording;
        private Exception? _lastError;
        private RecorderFormatInfo? _formatInfo;

        public AudioRecorder(RecorderOptions? config = null)
        {
            _options = config ?? new RecorderOptions();
        }

        public event Action<byte[], int>? DataAvailable;

        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public RecorderFormatInfo? FormatInfo
        {
            get { return _formatInfo; }
            private set { _formatInfo = value; }
        }

        /// <summary>
        /// True once at least one callback carried a complete frame since the last Start.
        /// </summary>
        public bool HasReceivedData => System.Threading.Interlocked.Read(ref _dataCallbackCount) > 0;

        public long MillisecondsSinceLastData
        {
            get
            {
                long value = System.Threading.Interlocked.Read(ref _lastDataTicks);
                // A zero stamp means nothing has arrived yet, reported as long.MaxValue so any
                // "silent too long" check trips.
                if (value <= 0)
                    return long.MaxValue;

                // Example: a delta of 25,000,000 ticks gives 2,500 ms. Max(0, ...) hides a
                // negative delta if the system clock moves backwards.
                long deltaTicks = DateTime.UtcNow.Ticks - value;
                return Math.Max(0, deltaTicks / TimeSpan.TicksPerMillisecond);
            }
        }

        public void Start()
        {
            // Calling Start while already recording does nothing. The counters are reset only for
            // a fresh start.
            if (_isRecording)
                return;

            System.Threading.Interlocked.Exchange(ref _dataCallbackCount, 0);
            System.Threading.Interlocked.Exchange(ref _lastDataTicks, 0);
            _lastError = null;

            var attempts = new List<string>();
            // With a preferred device, only that device is tried, first by its WaveIn product name
            // under WASAPI and then by number under WaveIn. Failure throws rather than falling
            // back to the default microphone.
            if (_options.PreferredDeviceNumber.HasValue)
            {
                if (TryStartWasapi(attempts, AudioDeviceHelper.GetWaveInProductName(_options.PreferredDeviceNumber.Value)))
                    return;

                if (TryStartWaveIn(attempts, _options.PreferredDeviceNumber.Value))
                    return;

                string preferredDetails = attempts.Count > 0
                    ? string.Join(StringTable.RecorderAttemptSeparator(), attempts)
                    : StringTable.RecorderSelectedMicNoAttempts();
                // The exception message joins every attempt's reason, and the last caught
                // exception becomes the inner exception.
                throw new InvalidOperationException(StringTable.SelectedMicStartFailedPrefix() + preferredDetails, _lastError);
            }

            // Without a preference, the default WASAPI capture device is tried before the WaveIn
            // device found by AudioDeviceHelper.
            if (TryStartWasapi(attempts))
                return;

            if (TryStartWaveIn(attempts))
                return;

            string details = attempts.Count > 0
                ? string.Join(StringTable.RecorderAttemptSeparator(), attempts)
                : StringTable.RecorderNoAttempts();
            throw new InvalidOperationException(StringTable.AllMicsStartFailedPrefix() + details, _lastError);
        }

        public void Stop()
        {
            // A second Stop, or Dispose after Stop, returns here without touching the device.
            if (!_isRecording && _waveIn == null)
                return;

            // Clearing the flag before StopRecording stops OnRecordingStopped from forwarding the
            // stop that this call requests.
            _isRecording = false;
            try
            {
                // Errors while stopping are swallowed so that the device is still disposed and the
                // state is still reset.
                _waveIn?.StopRecording();
            }
            catch
            {
            }

            _waveIn?.Dispose();
            _waveIn = null;
            _sourceFormat = null;
            // FormatInfo is left in place and still describes the last capture that started.
            System.Threading.Interlocked.Exchange(ref _lastDataTicks, 0);
        }

        private bool TryStartWasapi(List<string> attempts, string? preferredDeviceName = null)
        {
            MMDevice? device = null;
            try
            {
                // The second argument is true exactly when no name was given.
                device = AudioDeviceHelper.SelectCaptureDevice(preferredDeviceName, string.IsNullOrWhiteSpace(preferredDeviceName));
                if (device == null)
                {
                    attempts.Add(string.IsNullOrWhiteSpace(preferredDeviceName)
                        ? StringTable.RecorderWasapiDefaultMicNotFound()
                        : StringTable.RecorderWasapiMicNotFoundPrefix() + preferredDeviceName);
                    return false;
                }

                var wasapi = new WasapiCapture(device)
                {
                    ShareMode = AudioClientShareMode.Shared
                };

                bool started = TryStartCapture(
                    wasapi,
                    device.FriendlyName,
                    StringTable.RecorderWasapiApiName(),
                    attempts);
                // After a successful start, the WasapiCapture keeps using the device, so the
                // reference is nulled to keep the finally block from disposing it. On failure, the
                // device is disposed there.
                if (started)
                    device = null;

                return started;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                attempts.Add(StringTable.RecorderWasapiStartErrorPrefix() + ex.Message);
                return false;
            }
            finally
            {
                device?.Dispose();
            }
        }

        private bool TryStartWaveIn(List<string> attempts, int? preferredDeviceNumber = null)
        {
            if (WaveInEvent.DeviceCount <= 0)
            {
                attempts.Add(StringTable.RecorderWaveInNoDevices());
                return false;
            }

            // A preferred number must lie within the current WaveIn device range. Otherwise the
            // helper's search result is used, where a negative value means nothing was found.
            int deviceNumber = preferredDeviceNumber ?? AudioDeviceHelper.FindWaveInDeviceIndex();
            if (deviceNumber < 0 || deviceNumber >= WaveInEvent.DeviceCount)
            {
                attempts.Add(preferredDeviceNumber.HasValue
                    ? StringTable.RecorderWaveInInvalidDeviceNumber()
                    : StringTable.RecorderWaveInMicNotFound());
                return false;
            }

            string deviceName = AudioDeviceHelper.GetWaveInProductName(deviceNumber);
            // Formats are tried in this order, and the first that starts wins: canonical rate and
            // channels, canonical rate mono, target rate with canonical channels, target rate
            // mono, then 16 kHz mono. Everything is 16-bit PCM, which ReadSample converts later.
            var formats = new[]
            {
                new WaveFormat(_options.CanonicalSampleRate, 16, _options.CanonicalChannels),
                new WaveFormat(_options.CanonicalSampleRate, 16, 1),
                new WaveFormat(_options.TargetSampleRate, 16, _options.CanonicalChannels),
                new WaveFormat(_options.TargetSampleRate, 16, 1),
                new WaveFormat(16000, 16, 1)
            };

            foreach (WaveFormat format in formats)
            {
                try
                {
                    var waveIn = new WaveInEvent
                    {
                        DeviceNumber = deviceNumber,
                        WaveFormat = format,
                        BufferMilliseconds = _options.BufferMilliseconds
                    };

                    if (TryStartCapture(
                        waveIn,
                        deviceName,
                        StringTable.RecorderWaveInApiName(),
                        attempts))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _lastError = ex;
                    attempts.Add(
                        StringTable.RecorderWaveInFormatPrefix() +
                        format.SampleRate + StringTable.AudioFormatHzSuffix() +
                        format.BitsPerSample + StringTable.AudioFormatBitsSuffix() +
                        format.Channels + StringTable.RecorderWaveInFormatFailedMiddle() + ex.Message);
                }
            }

            return false;
        }

        private bool TryStartCapture(
            IWaveIn waveIn,
            string? deviceName,
            string apiName,
            List<string> attempts)
        {
            try
            {
                // Handlers and _sourceFormat are set up before StartRecording, because a callback
                // may arrive as soon as recording starts and needs the format.
                waveIn.DataAvailable += OnDataAvailable;
                waveIn.RecordingStopped += OnRecordingStopped;

                _sourceFormat = waveIn.WaveFormat;
                FormatInfo = new RecorderFormatInfo(
                    deviceName,
                    apiName,
                    _sourceFormat.SampleRate,
                    _sourceFormat.BitsPerSample,
                    Math.Max(1, _sourceFormat.Channels),
                    _sourceFormat.Encoding,
                    _options.CanonicalSampleRate,
                    _options.CanonicalChannels,
                    _options.TargetSampleRate,
                    _options.OutputFloat32Mono,
                    _options.OutputFloat32Stereo);

                _waveIn = waveIn;
                waveIn.StartRecording();
                _isRecording = true;
                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                // The format is saved before the shared state is reset so the attempt message can
                // still name it.
                WaveFormat? attemptedFormat = _sourceFormat;
                waveIn.DataAvailable -= OnDataAvailable;
                waveIn.RecordingStopped -= OnRecordingStopped;
                // Disposal errors are ignored so that the failure is still recorded and the next
                // format or API can be tried.
                try
                {
                    waveIn.Dispose();
                }
                catch
                {
                }

                // The shared state is reset so the next attempt, or a later Start, begins clean.
                _waveIn = null;
                _sourceFormat = null;
                FormatInfo = null;
                _isRecording = false;
                attempts.Add(
                    apiName +
                    StringTable.AudioLogFieldSeparator() + attemptedFormat +
                    StringTable.RecorderAttemptFailedMiddle() + ex.Message);
                return false;
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs args)
        {
            // A local copy is used so a concurrent Stop that nulls the field cannot change the
            // format mid-callback.
            WaveFormat? sourceFormat = _sourceFormat;
            if (sourceFormat == null || args.BytesRecorded <= 0)
                return;

            int sourceChannels = Math.Max(1, sourceFormat.Channels);
            int sourceBits = Math.Max(8, sourceFormat.BitsPerSample);
            // Despite its name, sourceSampleCount counts whole frames. Example: 16-bit stereo
            // gives 4 bytes per frame, so 3,840 bytes become 960 frames. A trailing partial frame
            // is dropped.
            int bytesPerSourceSample = Math.Max(1, sourceBits / 8) * sourceChannels;
            int sourceSampleCount = bytesPerSourceSample > 0
                ? args.BytesRecorded / bytesPerSourceSample
                : 0;

            if (sourceSampleCount <= 0)
                return;

            // Only callbacks with at least one full frame count as data for HasReceivedData and
            // MillisecondsSinceLastData.
            System.Threading.Interlocked.Increment(ref _dataCallbackCount);
            System.Threading.Interlocked.Exchange(
                ref _lastDataTicks,
                DateTime.UtcNow.Ticks);

            // The strict mono path reads the source bytes directly at the target rate and skips
            // the canonical stereo stage.
            if (_options.OutputFloat32Mono && _options.UseStrictAverageDownmix)
            {
                int strictByteCount = WriteStrictFloatMono(
                    args.Buffer,
                    sourceSampleCount,
                    sourceFormat);
                if (strictByteCount > 0)
                    DataAvailable?.Invoke(_floatBuffer, strictByteCount);

                return;
            }

            // Example: 441 frames at 44,100 Hz with a 48,000 Hz canonical rate gives 480 canonical
            // frames. At least one frame is always produced.
            int canonicalFrameCount = Math.Max(1, (int)Math.Round(
                sourceSampleCount *
                (double)_options.CanonicalSampleRate /
                sourceFormat.SampleRate));
            int canonicalSampleCount = canonicalFrameCount * _options.CanonicalChannels;
            if (_canonicalBuffer.Length < canonicalSampleCount)
                _canonicalBuffer = new float[canonicalSampleCount];

            FillCanonicalStereo(
                args.Buffer,
                sourceSampleCount,
                sourceFormat,
                _canonicalBuffer,
                canonicalFrameCount);

            if (_options.OutputFloat32Stereo)
            {
                int stereoByteCount = WriteFloatStereo(
                    _canonicalBuffer,
                    canonicalFrameCount);
                if (stereoByteCount > 0)
                    DataAvailable?.Invoke(_floatBuffer, stereoByteCount);

                return;
            }

            int byteCount = WritePcm16Mono(
                _canonicalBuffer,
                canonicalFrameCount);

            if (byteCount > 0)
                DataAvailable?.Invoke(_pcmBuffer, byteCount);
        }

        private int WriteFloatStereo(
            float[] canonicalSamples,
            int canonicalFrameCount)
        {
            // Rounded scaling from canonical rate to target rate, at least one frame.
            int targetFrameCount = Math.Max(1, (int)Math.Round(
                canonicalFrameCount *
                (double)_options.TargetSampleRate /
                _options.CanonicalSampleRate));
            int byteCount = targetFrameCount *
                            _options.CanonicalChannels *
                            sizeof(float);
            if (_floatBuffer.Length < byteCount)
                _floatBuffer = new byte[byteCount];

            double ratio = _options.TargetSampleRate /
                           (double)_options.CanonicalSampleRate;

            // Linear interpolation: target frame n maps to canonical position n / ratio. Going
            // from 48,000 to 16,000 Hz, frame 1 maps to 3.0 with t = 0. Indices are clamped to the
            // last frame, so positions past the block end repeat its final frame.
            for (int targetFrame = 0; targetFrame < targetFrameCount; targetFrame++)
            {
                double sourcePosition = targetFrame / ratio;
                int frame0 = Math.Min(
                    (int)sourcePosition,
                    canonicalFrameCount - 1);
                int frame1 = Math.Min(frame0 + 1, canonicalFrameCount - 1);
                float t = (float)(sourcePosition - frame0);
                int source0 = frame0 * _options.CanonicalChannels;
                int source1 = frame1 * _options.CanonicalChannels;
                int targetOffset = targetFrame *
                                   _options.CanonicalChannels *
                                   sizeof(float);

                float left = canonicalSamples[source0] +
                             (canonicalSamples[source1] - canonicalSamples[source0]) * t;
                // With one canonical channel, the left value is duplicated into the right slot.
                float right = _options.CanonicalChannels > 1
                    ? canonicalSamples[source0 + 1] +
                      (canonicalSamples[source1 + 1] - canonicalSamples[source0 + 1]) * t
                    : left;

                // Non-finite values become silence before clamping, so the float output always
                // stays within [-1, 1].
                if (!float.IsFinite(left))
                    left = 0f;
                if (!float.IsFinite(right))
                    right = 0f;

                left = Math.Clamp(left, -1f, 1f);
                right = Math.Clamp(right, -1f, 1f);
                // Frames are written as interleaved left and right 4-byte floats in the machine's
                // byte order.
                BitConverter.TryWriteBytes(_floatBuffer.AsSpan(targetOffset, 4), left);
                BitConverter.TryWriteBytes(
                    _floatBuffer.AsSpan(targetOffset + sizeof(float), sizeof(float)),
                    right);
            }

            return byteCount;
        }

        private int WriteStrictFloatMono(
            byte[] buffer,
            int sourceSampleCount,
            WaveFormat sourceFormat)
        {
            // The source-to-target conversion happens in one step here. Example: 960 frames at
            // 48,000 Hz with a 16,000 Hz target gives 320 output samples, or 1,280 bytes.
            int targetSampleCount = Math.Max(
                1,
                (int)Math.Round(
                    sourceSampleCount *
                    (double)_options.TargetSampleRate /
                    sourceFormat.SampleRate));
            int byteCount = targetSampleCount * sizeof(float);
            if (_floatBuffer.Length < byteCount)
                _floatBuffer = new byte[byteCount];

            // The channel choice is made once per callback from this block's energy, so it can
            // change from block to block.
            int[] selectedChannels = SelectInputChannels(
                buffer,
                sourceSampleCount,
                sourceFormat);
            double ratio = _options.TargetSampleRate /
                           (double)sourceFormat.SampleRate;

            for (int targetSample = 0; targetSample < targetSampleCount; targetSample++)
            {
                double sourcePosition = targetSample / ratio;
                int sample0 = Math.Min(
                    (int)sourcePosition,
                    sourceSampleCount - 1);
                int sample1 = Math.Min(
                    sample0 + 1,
                    sourceSampleCount - 1);
                float t = (float)(sourcePosition - sample0);

                // Each neighbouring source frame is first reduced to the mean of the selected
                // channels, and then the two means are interpolated.
                float sample0Value = ReadSelectedMean(
                    buffer,
                    sourceFormat,
                    sample0,
                    selectedChannels);
                float sample1Value = ReadSelectedMean(
                    buffer,
                    sourceFormat,
                    sample1,
                    selectedChannels);
                float value = sample0Value +
                              (sample1Value - sample0Value) * t;

                if (float.IsNaN(value) || float.IsInfinity(value))
                    value = 0f;

                value = Math.Clamp(value, -1f, 1f);
                BitConverter.TryWriteBytes(
                    _floatBuffer.AsSpan(targetSample * sizeof(float), sizeof(float)),
                    value);
            }

            return byteCount;
        }

        private void FillCanonicalStereo(
            byte[] buffer,
            int sourceSampleCount,
            WaveFormat sourceFormat,
            float[] canonicalSamples,
            int canonicalFrameCount)
        {
            // The ratio is canonical rate over source rate. Example: from 44,100 to 48,000 Hz,
            // canonical frame 10 maps to source position 9.1875, so frame0 = 9 and t = 0.1875.
            double ratio = _options.CanonicalSampleRate /
                           (double)sourceFormat.SampleRate;

            for (int canonicalFrame = 0;
                 canonicalFrame < canonicalFrameCount;
                 canonicalFrame++)
            {
                double sourcePosition = canonicalFrame / ratio;
                int sample0 = Math.Min(
                    (int)sourcePosition,
                    sourceSampleCount - 1);
                int sample1 = Math.Min(
                    sample0 + 1,
                    sourceSampleCount - 1);
                float t = (float)(sourcePosition - sample0);

                // ReadStereoSample takes the first two source channels and duplicates channel 0
                // when the source is mono. Extra channels are ignored here.
                ReadStereoSample(
                    buffer,
                    sourceFormat,
                    sample0,
                    out float left0,
                    out float right0);
                ReadStereoSample(
                    buffer,
                    sourceFormat,
                    sample1,
                    out float left1,
                    out float right1);

                // The output is laid out two floats per frame, left then right.
                int destination = canonicalFrame * 2;
                canonicalSamples[destination] =
                    left0 + (left1 - left0) * t;
                canonicalSamples[destination + 1] =
                    right0 + (right1 - right0) * t;
            }
        }

        private int WritePcm16Mono(
            float[] canonicalSamples,
            int canonicalFrameCount)
        {
            int targetFrameCount = Math.Max(
                1,
                (int)Math.Round(
                    canonicalFrameCount *
                    (double)_options.TargetSampleRate /
                    _options.CanonicalSampleRate));
            int byteCount = targetFrameCount * sizeof(short);
            if (_pcmBuffer.Length < byteCount)
                _pcmBuffer = new byte[byteCount];

            // One mix is chosen for the whole block, from the same canonical samples that are
            // about to be converted. Strict averaging takes precedence over live protection, and
            // RMS-safe is the default.
            StereoMix mode = _options.UseStrictAverageDownmix
                ? new StereoMix(MixMode.Average, 0.5f, 0.5f)
                : _options.UseLiveStereoMicProtection
                    ? CreateLiveStereoMicMode(
                        canonicalSamples,
                        canonicalFrameCount)
                    : CreateRmsSafeMode(
                        canonicalSamples,
                        canonicalFrameCount);
            double ratio = _options.TargetSampleRate /
                           (double)_options.CanonicalSampleRate;

            for (int targetFrame = 0; targetFrame < targetFrameCount; targetFrame++)
            {
                double sourcePosition = targetFrame / ratio;
                int frame0 = Math.Min(
                    (int)sourcePosition,
                    canonicalFrameCount - 1);
                int frame1 = Math.Min(
                    frame0 + 1,
                    canonicalFrameCount - 1);
                float t = (float)(sourcePosition - frame0);
                // Each neighbouring frame is downmixed to mono first, and the mono pair is then
                // interpolated at the target position.
                float mono0 = ComputeMonoSample(
                    canonicalSamples,
                    frame0,
                    mode);
                float mono1 = ComputeMonoSample(
                    canonicalSamples,
                    frame1,
                    mode);
                float value = mono0 + (mono1 - mono0) * t;
                short sample = ToInt16(value);
                int destination = targetFrame * sizeof(short);
                // The 16-bit sample is written little-endian, low byte first.
                _pcmBuffer[destination] = (byte)(sample & 0xff);
                _pcmBuffer[destination + 1] = (byte)((sample >> 8) & 0xff);
            }

            return byteCount;
        }

        /// <summary>
        /// Picks downmix weights from block statistics: per-channel RMS, a zero-lag correlation, Σ
        /// L·R / √(Σ L² · Σ R²), and the ratio of the louder RMS to the quieter.
        /// </summary>
        private static StereoMix CreateRmsSafeMode(
            float[] canonicalSamples,
            int frameCount)
        {
            double leftPower = 0.0;
            double rightPower = 0.0;
            double crossPower = 0.0;

            for (int frame = 0; frame < frameCount; frame++)
            {
                float left = canonicalSamples[frame * 2];
                float right = canonicalSamples[frame * 2 + 1];
                leftPower += left * left;
                rightPower += right * right;
                crossPower += left * right;
            }

            double leftRms = Math.Sqrt(leftPower / Math.Max(1, frameCount));
            double rightRms = Math.Sqrt(rightPower / Math.Max(1, frameCount));
            double denominator = Math.Sqrt(leftPower * rightPower);
            // If either channel is silent, the denominator is zero and the correlation is taken as
            // 1.0.
            double correlation = denominator > 0.000000001
                ? crossPower / denominator
                : 1.0;
            double largerRms = Math.Max(leftRms, rightRms);
            double smallerRms = Math.Max(
                0.000001,
                Math.Min(leftRms, rightRms));
            double imbalanceRatio = largerRms / smallerRms;

            // Nearly identical channels are averaged. With a correlation above 0.70, each weight
            // drops to 0.45 for headroom. Example: if one channel is silent, the correlation is 1
            // and the imbalance is huge, and this second test catches the block before the
            // imbalance test, giving 0.45 and 0.45.
            if (correlation > 0.98 && imbalanceRatio < 1.05)
                return new StereoMix(MixMode.Average, 0.5f, 0.5f);

            if (correlation > 0.70)
                return new StereoMix(MixMode.Average, 0.45f, 0.45f);

            // Weakly correlated or strongly unbalanced channels collapse to the louder one alone.
            // When the RMS values are equal, left wins.
            if (correlation < 0.25 || imbalanceRatio > 2.25)
                return leftRms >= rightRms
                    ? new StereoMix(MixMode.Weighted, 1f, 0f)
                    : new StereoMix(MixMode.Weighted, 0f, 1f);

            // Otherwise, weights follow each channel's share of the combined RMS, scaled by 0.85.
            // Example: with RMS 0.2 and 0.1 and a correlation of 0.5, the imbalance is 2.0, so the
            // weights come out as about 0.567 and 0.283.
            double denominatorRms = Math.Max(
                0.000001,
                leftRms + rightRms);
            return new StereoMix(
                MixMode.Weighted,
                (float)((leftRms / denominatorRms) * 0.85),
                (float)((rightRms / denominatorRms) * 0.85));
        }

        /// <summary>
        /// Uses the same statistics as CreateRmsSafeMode with other thresholds, and falls back to
        /// an even average instead of proportional weights.
        /// </summary>
        private static StereoMix CreateLiveStereoMicMode(
            float[] canonicalSamples,
            int frameCount)
        {
            double leftPower = 0.0;
            double rightPower = 0.0;
            double crossPower = 0.0;

            for (int frame = 0; frame < frameCount; frame++)
            {
                float left = canonicalSamples[frame * 2];
                float right = canonicalSamples[frame * 2 + 1];
                leftPower += left * left;
                rightPower += right * right;
                crossPower += left * right;
            }

            double leftRms = Math.Sqrt(leftPower / Math.Max(1, frameCount));
            double rightRms = Math.Sqrt(rightPower / Math.Max(1, frameCount));
            double denominator = Math.Sqrt(leftPower * rightPower);
            double correlation = denominator > 0.000000001
                ? crossPower / denominator
                : 1.0;
            double imbalanceRatio =
                Math.Max(leftRms, rightRms) /
                Math.Max(0.000001, Math.Min(leftRms, rightRms));

            if (correlation > 0.96 && imbalanceRatio < 1.20)
                return new StereoMix(MixMode.Average, 0.5f, 0.5f);

            // A strongly negative correlation, meaning opposite-polarity channels that would
            // cancel when averaged, or an imbalance over 2.5, selects the louder channel alone.
            // Example: with one silent channel, the correlation is 1 but the imbalance exceeds
            // 2.5, so the live channel is used by itself.
            if (correlation < -0.2 || imbalanceRatio > 2.5)
                return leftRms >= rightRms
                    ? new StereoMix(MixMode.Weighted, 1f, 0f)
                    : new StereoMix(MixMode.Weighted, 0f, 1f);

            return new StereoMix(MixMode.Average, 0.5f, 0.5f);
        }

        private static float ComputeMonoSample(
            float[] samples,
            int frame,
            StereoMix mode)
        {
            // Only the weights affect the result: left × LeftWeight + right × RightWeight for the
            // given stereo frame.
            int source = frame * 2;
            return samples[source] * mode.LeftWeight +
                   samples[source + 1] * mode.RightWeight;
        }

        private int[] SelectInputChannels(
            byte[] buffer,
            int sampleCount,
            WaveFormat format)
        {
            // Allows at most MaxDownmixChannels, with a minimum of one and a maximum of the
            // device's channel count.
            int channels = Math.Max(1, format.Channels);
            int maxChannels = Math.Min(
                channels,
                Math.Max(1, _options.MaxDownmixChannels));
            // When adaptive selection is off, or every channel fits, the first maxChannels
            // channels are used.
            if (!_options.UseAdaptiveInputChannelSelection ||
                channels <= maxChannels)
                return DefaultChannels(maxChannels);

            var powerByChannel = new double[channels];
            for (int sample = 0; sample < sampleCount; sample++)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    float value = ReadChannelSample(
                        buffer,
                        format,
                        sample,
                        channel);
                    powerByChannel[channel] += value * value;
                }
            }

            double maxPower = 0.0;
            for (int channel = 0; channel < channels; channel++)
                maxPower = Math.Max(maxPower, powerByChannel[channel]);

            // A silent block keeps the previous choice if it was made for this channel count, so
            // silence does not reset the selection.
            if (maxPower < 0.00000001)
                return _selectedChannelSourceCount == channels && _selectedChannels.Length > 0
                    ? _selectedChannels
                    : DefaultChannels(maxChannels);

            // Only channels carrying at least 12% of the strongest channel's energy qualify.
            double threshold = Math.Max(
                0.00000001,
                maxPower * 0.12);
            var selected = new int[maxChannels];
            var selectedPower = new double[maxChannels];
            int selectedCount = 0;

            // Insertion sort keeps the selection ordered by descending power and capped at
            // maxChannels. Example with four channels of power [1.0, 0.05, 0.5, 0.3] and a cap of
            // 2: channel 1 is under the threshold, channel 2 fills slot 1, and channel 3 would
            // land at index 2, so it is skipped. The result is [0, 2].
            for (int channel = 0; channel < channels; channel++)
            {
                double power = powerByChannel[channel];
                if (power < threshold)
                    continue;

                int insertAt = selectedCount;
                for (int i = 0; i < selectedCount; i++)
                {
                    if (power > selectedPower[i])
                    {
                        insertAt = i;
                        break;
                    }
                }

                if (insertAt >= maxChannels)
                    continue;

                // The shift stops before the last slot, so at full capacity the weakest entry is
                // overwritten rather than moved past the array end.
                int shiftCount = Math.Min(
                    selectedCount,
                    maxChannels - 1) - insertAt;
                if (shiftCount > 0)
                {
                    Array.Copy(
                        selected,
                        insertAt,
                        selected,
                        insertAt + 1,
                        shiftCount);
                    Array.Copy(
                        selectedPower,
                        insertAt,
                        selectedPower,
                        insertAt + 1,
                        shiftCount);
                }

                selected[insertAt] = channel;
                selectedPower[insertAt] = power;
                selectedCount = Math.Min(maxChannels, selectedCount + 1);
            }

            if (selectedCount <= 0)
                return _selectedChannelSourceCount == channels && _selectedChannels.Length > 0
                    ? _selectedChannels
                    : DefaultChannels(maxChannels);

            // The selection is trimmed to the channels found and sorted by index, so SameChannels
            // can detect an unchanged set whatever order the channels were inserted in.
            Array.Resize(ref selected, selectedCount);
            Array.Sort(selected);
            _selectedChannelSourceCount = channels;
            // The selection always updates when it changes. Only the log line is throttled.
            if (!SameChannels(_selectedChannels, selected))
            {
                _selectedChannels = selected;
                if ((DateTime.Now - _lastChannelSelectionLog).TotalSeconds >= 5)
                {
                    _lastChannelSelectionLog = DateTime.Now;
                    AppLog.Write(
                        StringTable.AudioEngineLogCategory(),
                        StringTable.RecorderChannelsAutoSelected());
                }
            }

            return _selectedChannels;
        }

        /// <summary>
        /// Returns channels 0 through maxChannels − 1, with at least one channel.
        /// </summary>
        private static int[] DefaultChannels(int maxChannels)
        {
            int count = Math.Max(1, maxChannels);
            var channels = new int[count];
            for (int i = 0; i < channels.Length; i++)
                channels[i] = i;
            return channels;
        }

        private static bool SameChannels(int[] left, int[] right)
        {
            if (left.Length != right.Length)
                return false;

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Channel indices outside the current format are skipped. If none remain, the result is
        /// silence.
        /// </summary>
        private float ReadSelectedMean(
            byte[] buffer,
            WaveFormat format,
            int sample,
            int[] selectedChannels)
        {
            int channels = Math.Max(1, format.Channels);
            double sum = 0.0;
            int selectedCount = 0;
            for (int i = 0; i < selectedChannels.Length; i++)
            {
                int channel = selectedChannels[i];
                if (channel < 0 || channel >= channels)
                    continue;

                sum += ReadChannelSample(buffer, format, sample, channel);
                selectedCount++;
            }

            return selectedCount > 0
                ? (float)(sum / selectedCount)
                : 0f;
        }

        private static float ReadChannelSample(
            byte[] buffer,
            WaveFormat format,
            int sample,
            int channel)
        {
            int channels = Math.Max(1, format.Channels);
            int bits = Math.Max(8, format.BitsPerSample);
            int bytesPerSample = Math.Max(1, bits / 8);
            // Byte offset within interleaved frames. Example: for 24-bit stereo, frame 10, channel
            // 1, the offset is 10 × 3 × 2 + 3 = 63.
            int frame = sample * bytesPerSample * channels;
            int offset = frame + channel * bytesPerSample;
            return ReadSample(buffer, offset, format);
        }

        private static void ReadStereoSample(
            byte[] buffer,
            WaveFormat format,
            int sample,
            out float left,
            out float right)
        {
            int channels = Math.Max(1, format.Channels);
            int bits = Math.Max(8, format.BitsPerSample);
            int bytesPerSample = Math.Max(1, bits / 8);
            int frame = sample * bytesPerSample * channels;
            left = ReadSample(buffer, frame, format);
            right = channels >= 2
                ? ReadSample(buffer, frame + bytesPerSample, format)
                : left;
        }

        private static float ReadSample(
            byte[] buffer,
            int offset,
            WaveFormat format)
        {
            int bits = Math.Max(8, format.BitsPerSample);
            int bytesPerSample = Math.Max(1, bits / 8);
            // An offset that would run past the array reads as silence rather than throwing.
            if (offset < 0 || offset + bytesPerSample > buffer.Length)
                return 0f;

            // 32-bit data counts as float when either the plain encoding or the extensible
            // subformat says so, and it is clamped to [-1, 1].
            if (IsFloatFormat(format) && bits == 32)
                return Math.Clamp(
                    BitConverter.ToSingle(buffer, offset),
                    -1f,
                    1f);

            // Integer formats are normalized to roughly [-1, 1). 8-bit is unsigned and centred on
            // 128. The 16-, 24- and 32-bit forms are signed and divided by 2^15, 2^23 and 2^31.
            // Any other bit depth reads as 0.
            return bits switch
            {
                8 => (buffer[offset] - 128) / 128f,
                16 => BitConverter.ToInt16(buffer, offset) / 32768f,
                24 => ReadInt24(buffer, offset) / 8388608f,
                32 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
                _ => 0f
            };
        }

        private static int ReadInt24(byte[] buffer, int offset)
        {
            // Assembles three little-endian bytes, then sign-extends from bit 23. Example: the
            // bytes 00 00 80 give −8,388,608, which ReadSample turns into −1.0.
            int value = buffer[offset] |
                        (buffer[offset + 1] << 8) |
                        (buffer[offset + 2] << 16);
            if ((value & 0x00800000) != 0)
                value |= unchecked((int)0xff000000);
            return value;
        }

        private static bool IsFloatFormat(WaveFormat format)
        {
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                return true;
            if (format is WaveFormatExtensible extensible)
                return extensible.SubFormat == FloatSubFormat;
            return false;
        }

        private static short ToInt16(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                value = 0f;
            // The upper clamp sits just under 1, so 0.9999695 × 32768 rounds to 32767 instead of
            // overflowing. The lower end, −1, maps to −32768.
            value = Math.Clamp(value, -1f, 0.9999695f);
            return (short)Math.Round(value * 32768f);
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs args)
        {
            // Device stops are forwarded only while recording is active. Stops requested through
            // Stop are not forwarded.
            if (_isRecording)
                RecordingStopped?.Invoke(this, args);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Per-channel downmix weights along with the mode that produced them.
        /// </summary>
        private readonly record struct StereoMix(
            MixMode Mode,
            float LeftWeight,
            float RightWeight);

        private enum MixMode
        {
            Average,
            Weighted
        }
    }
}
