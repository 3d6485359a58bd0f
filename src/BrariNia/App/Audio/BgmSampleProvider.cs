/*
 * Produces an eight-channel float stream from a stereo 32-bit float 48 kHz buffer and can add
 * looped audio files on top. Each Read pulls one stereo source frame for each requested output
 * frame, averages it to mono and appends it to a queue. RenderBlock takes the queue 512 frames at
 * a time through StereoEffectChain, mixes the loop into separate left and right buffers, and hands
 * all four to Pipeline.ProcessEightChannel. ReadCore then copies that interleaved result out frame
 * by frame. The queue, sourceOffset and output block carry over between Read calls. lockObject
 * guards the loop, its gain, clipEnabled and the meter. bufferLock guards reads and buffered-byte
 * queries on the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Localization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App.Audio
{
    internal sealed class BgmSampleProvider : ISampleProvider, IDisposable
    {
        /// <summary>
        /// Channel count of the output format; ReadCore and RenderBlock use it as the fixed stride
        /// into the rendered block.
        /// </summary>
        public const int DefaultChannels = 8;
        private readonly BufferedWaveProvider source;
        private readonly object bufferLock;
        private readonly int outputSampleRate;
        private readonly int channels;
        private readonly StereoEffectChain effectChain;
        private readonly Action<string> log;
        private BgmFileLoop liveAudioLoop;
        private float liveAudioGain;
        private readonly BgmMeter meter;
        private byte[] readBuffer;
        private byte[] drainBuffer;
        private long readCalls;
        private long sourceShortReads;
        private long sourceShortBytes;
        private long continuityGuardRuns;
        private long continuityGuardBytesDrained;
        private long renderedBlocks;
        private long paddedSilenceBlocks;
        /// <summary>
        /// Largest queue length seen since GetStats last reset the counters.
        /// </summary>
        private int peakQueuedFrames;
        /// <summary>
        /// UTC ticks of the last Read whose level passed the signal threshold; 0 until that first
        /// happens.
        /// </summary>
        private long lastSignalTicks;
        /// <summary>
        /// UTC ticks of the most recent Read call; 0 until the first call.
        /// </summary>
        private long lastReadUtcTicks;
        private readonly WaveFormat outputFormat;

        public BgmMeterSnapshot BgmStatus
        {
            get
            {
                // Read under lockObject, the same lock SetEnabled and LoadLoopFiles hold when they
                // change the meter.
                lock (lockObject) return meter.Status;
            }
        }

        /// <summary>
        /// Takes effect from the next block RenderBlock builds, since that is where clipEnabled is
        /// read. The gain goes only to the meter, not to liveAudioGain.
        /// </summary>
        public void SetEnabled(bool enabled, float gain)
        {
            lock (lockObject)
            {
                clipEnabled = enabled;
                meter.Configure(gain);
            }
        }

        /// <summary>
        /// Raised once per Read with a 0–1 level estimated from the samples just written.
        /// </summary>
        public event Action<float> OutputLevel;

        public WaveFormat WaveFormat => outputFormat;

        public bool HasRecentOutputSignal
        {
            get
            {
                long value = Interlocked.Read(in lastSignalTicks);
                // The window is 2 s: 200_00000 ticks at 100 ns each is 20,000,000 ticks.
                return value > 0 && DateTime.UtcNow.Ticks - value <= 200_00000L;
            }
        }

        public bool HasRead => Interlocked.Read(ref lastReadUtcTicks) > 0L;

        public long MillisecondsSinceLastRead
        {
            get
            {
                long value = Interlocked.Read(ref lastReadUtcTicks);
                // With no Read yet, long.MaxValue is returned, so it compares as older than any
                // real interval.
                if (value <= 0) return long.MaxValue;
                // Ticks are 100 ns, so dividing by 10,000 gives milliseconds. Max clamps to 0 if
                // the clock steps backwards.
                return Math.Max(0L, (DateTime.UtcNow.Ticks - value) / 10000L);
            }
        }

        public bool HasMediaSource
        {
            get
            {
                lock (lockObject) return liveAudioLoop != null;
            }
        }

        /// <summary>
        /// Mono source samples waiting to be rendered. ReadCore fills it, RenderBlock drains it and
        /// LimitQueue trims it.
        /// </summary>
        private readonly Queue<float> queue = new();
        private readonly float[] sourceBlock = new float[StereoEffectChain.BlockSize];
        private readonly float[] renderedFront = new float[StereoEffectChain.BlockSize];
        private readonly float[] renderedRear = new float[StereoEffectChain.BlockSize];
        /// <summary>
        /// One rendered block, interleaved with DefaultChannels samples per frame.
        /// </summary>
        private readonly float[] output = new float[StereoEffectChain.BlockSize * DefaultChannels];
        /// <summary>
        /// Grown with Array.Resize when a Read needs more frames; never shrunk.
        /// </summary>
        private float[] readSourceSamples = new float[1024];
        private float[] readMonoSamples = new float[StereoEffectChain.BlockSize];
        /// <summary>
        /// Starts at BlockSize so the first requested frame forces a render.
        /// </summary>
        private int sourceOffset = StereoEffectChain.BlockSize;

        private readonly object lockObject = new();
        private bool clipEnabled = true;
        private readonly float[] liveLeft = new float[StereoEffectChain.BlockSize];
        private readonly float[] liveRight = new float[StereoEffectChain.BlockSize];

        /// <summary>
        /// Rejects any source that isn't 32-bit IEEE float stereo at StereoEffectChain.SampleRate.
        /// ReadCore reinterprets the bytes as float pairs, and the effect chain runs at that rate.
        /// </summary>
        public BgmSampleProvider(BufferedWaveProvider source, int outputSampleRate, Action<string> log = null, object bufferLock = null, IReadOnlyList<string> liveAudioFiles = null, float liveAudioGain = 0.01f, int liveAudioDelayMilliseconds = 8)
        {
            this.source = source;
            this.bufferLock = bufferLock ?? new object();
            this.outputSampleRate = outputSampleRate;
            channels = DefaultChannels;
            if (source.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat || source.WaveFormat.BitsPerSample != 32 ||
                source.WaveFormat.Channels != 2 || source.WaveFormat.SampleRate != StereoEffectChain.SampleRate)
            {
                throw new InvalidOperationException(StringTable.InvalidBgmSourceFormat());
            }
            sourceOffset = StereoEffectChain.BlockSize;
            meter = new BgmMeter(outputSampleRate);
            this.log = log;
            outputFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputSampleRate, channels);
            effectChain = new StereoEffectChain(log);
            // Runs last because it uses meter, log and outputSampleRate. A load failure is only
            // logged, so construction still succeeds with no loop.
            LoadLoopFiles(liveAudioFiles, liveAudioGain);
        }

        /// <summary>
        /// Replaces any current loop. Paths that don't exist are skipped. A null or all-missing
        /// list leaves no loop, and so does any exception while decoding, which is logged. The
        /// volume is clamped to 0–2 even when loading fails.
        /// </summary>
        public void LoadLoopFiles(IReadOnlyList<string> paths, float volume)
        {
            lock (lockObject)
            {
                liveAudioGain = Math.Clamp(volume, 0f, 2f);
                meter.Reset();
                liveAudioLoop?.Dispose();
                liveAudioLoop = null;
                try
                {
                    string[] files = paths?.Where(File.Exists).ToArray() ?? Array.Empty<string>();
                    if (files.Length == 0) return;
                    liveAudioLoop = new BgmFileLoop(files, outputSampleRate);
                    log?.Invoke($"{StringTable.LoopFilesLoadedPrefix()}{files.Length}{StringTable.LoopFilesLoadedSuffix()}");
                }
                catch (Exception ex)
                {
                    log?.Invoke(StringTable.LoopFilesLoadFailed() + ex.Message);
                }
            }
        }

        /// <summary>
        /// Changes only the loop gain, clamped to 0–2 (3.5 becomes 2); the loaded loop is kept.
        /// </summary>
        public void SetVolume(float volume)
        {
            lock (lockObject)
            {
                liveAudioGain = Math.Clamp(volume, 0f, 2f);
            }
        }

        /// <summary>
        /// The loop is released under lockObject, so a RenderBlock mixing under the same lock sees
        /// either the old loop or null.
        /// </summary>
        public void Dispose()
        {
            lock (lockObject)
            {
                liveAudioLoop?.Dispose();
                liveAudioLoop = null;
            }
            effectChain?.Dispose();
        }

        /// <summary>
        /// The read time is stamped before rendering, so HasRead and MillisecondsSinceLastRead
        /// track calls even when the output is silence.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            Interlocked.Exchange(ref lastReadUtcTicks, DateTime.UtcNow.Ticks);
            return ReadCore(buffer, offset, count);
        }

        private void TrimBacklog(int targetDelayMs, int marginMs)
        {
            int bufferedBytes = SourceBufferedBytes();
            int averageBytesPerSecond = source.WaveFormat.AverageBytesPerSecond;
            int targetBacklogBytes = averageBytesPerSecond * targetDelayMs / 1000;
            if (bufferedBytes <= targetBacklogBytes) return;
            int marginBytes = averageBytesPerSecond * marginMs / 1000;
            int drainingBytes = Math.Max(0, bufferedBytes - marginBytes) & ~1;
            if (drainingBytes <= 0) return;
            int drainedBytes = DrainSource(drainingBytes);
            continuityGuardRuns++;
            continuityGuardBytesDrained += drainedBytes;
        }

        private int ReadSource(byte[] target, int offset, int count)
        {
            // Source access goes through bufferLock, which the constructor can share with other
            // users of the same buffer.
            lock (bufferLock) return source.Read(target, offset, count);
        }

        private int SourceBufferedBytes()
        {
            lock (bufferLock) return source.BufferedBytes;
        }

        private int DrainSource(int count)
        {
            if (count <= 0) return 0;
            if (drainBuffer == null || drainBuffer.Length < count) drainBuffer = new byte[count];
            lock (bufferLock) return source.Read(drainBuffer, 0, count);
        }

        /// <summary>
        /// Builds one diagnostics line and then zeroes every counter, so each call covers the
        /// interval since the previous one. Byte counts become milliseconds by dividing by the
        /// source's bytes per second, which is 384,000 for 48 kHz stereo float. For example, 3,840
        /// short bytes report as 10 ms. Max(1, …) avoids dividing by zero.
        /// </summary>
        public string GetStats()
        {
            int averageBytesPerSecond = source.WaveFormat.AverageBytesPerSecond;
            string diagnostics = $"{StringTable.DiagReadCalls()}{readCalls}{StringTable.DiagShortReads()}{sourceShortReads}{StringTable.DiagShortMilliseconds()}{sourceShortBytes * 1000L / Math.Max(1, averageBytesPerSecond)}{StringTable.DiagGuardRuns()}{continuityGuardRuns}{StringTable.DiagGuardMilliseconds()}{continuityGuardBytesDrained * 1000L / Math.Max(1, averageBytesPerSecond)}{StringTable.DiagRenderedBlocks()}{renderedBlocks}{StringTable.DiagPaddedBlocks()}{paddedSilenceBlocks}{StringTable.DiagPeakQueued()}{peakQueuedFrames}";
            readCalls = 0L;
            sourceShortReads = 0L;
            sourceShortBytes = 0L;
            continuityGuardRuns = 0L;
            continuityGuardBytesDrained = 0L;
            renderedBlocks = 0L;
            paddedSilenceBlocks = 0L;
            peakQueuedFrames = 0;
            return diagnostics;
        }

        /// <summary>
        /// Returns count whenever at least one whole frame is requested, padding with silence when
        /// the source runs short. Example with count 4,100: frames is 512 and samples is 4,096. It
        /// asks for 4,096 source bytes (512 frames × 2 channels × 4 bytes), and the 4 leftover
        /// samples are zeroed.
        /// </summary>
        private int ReadCore(float[] target, int offset, int count)
        {
            readCalls++;
            int frames = count / channels;
            int samples = frames * channels;
            if (frames <= 0) return 0;
            // checked makes an oversized request throw instead of wrapping to a negative byte
            // count.
            int requestedBytes = checked(frames * 2 * sizeof(float));
            if (readBuffer == null || readBuffer.Length < requestedBytes) readBuffer = new byte[requestedBytes];
            int readBytes = ReadSource(readBuffer, 0, requestedBytes);
            if (readBytes < requestedBytes)
            {
                sourceShortReads++;
                sourceShortBytes += requestedBytes - readBytes;
            }

            // A trailing partial frame in readBytes is dropped, not carried to the next call.
            int readFrames = readBytes / (2 * sizeof(float));
            if (readFrames > 0)
            {
                if (readSourceSamples.Length < readFrames * 2) Array.Resize(ref readSourceSamples, readFrames * 2);
                if (readMonoSamples.Length < readFrames) Array.Resize(ref readMonoSamples, readFrames);
                Buffer.BlockCopy(readBuffer, 0, readSourceSamples, 0, readFrames * 2 * sizeof(float));
                DownmixToMono(readSourceSamples.AsSpan(0, readFrames * 2), readMonoSamples.AsSpan(0, readFrames));
                for (int frame = 0; frame < readFrames; frame++)
                {
                    float sample = readMonoSamples[frame];
                    queue.Enqueue(float.IsFinite(sample) ? Math.Clamp(sample, -1f, 1f) : 0f);
                }
            }

            // The peak is taken before LimitQueue trims, so the statistic shows the untrimmed
            // backlog.
            peakQueuedFrames = Math.Max(peakQueuedFrames, queue.Count);
            LimitQueue(frames);
            for (int frame = 0; frame < frames; frame++)
            {
                // A fresh block is rendered whenever the previous one is used up. Blocks span Read
                // calls, so output stays continuous for any count.
                if (sourceOffset >= StereoEffectChain.BlockSize) RenderBlock();
                int targetIndex = offset + frame * channels;
                int blockIndex = sourceOffset * DefaultChannels;
                for (int channel = 0; channel < DefaultChannels; channel++)
                    target[targetIndex + channel] = output[blockIndex + channel];
                sourceOffset++;
            }

            int remaining = count - samples;
            if (remaining > 0) Array.Clear(target, offset + samples, remaining);

            float energy = 0f;
            for (int index = 0; index < samples; index++)
            {
                float sample = target[offset + index];
                energy += sample * sample;
            }
            // The level is the RMS of the written samples, doubled and capped at 1: RMS 0.1 gives
            // 0.2. samples is at least 8 here, so the division is defined.
            float level = Math.Clamp(MathF.Sqrt(energy / samples) * 2f, 0f, 1f);
            OutputLevel?.Invoke(level);
            // Only levels above 0.0005 refresh the recent-signal timestamp.
            if (level > 0.0005f)
                Interlocked.Exchange(ref lastSignalTicks, DateTime.UtcNow.Ticks);
            return count;
        }

        /// <summary>
        /// Pads with zeros when the queue holds fewer than 512 frames and counts that as a padded
        /// block. The loop is mixed into freshly cleared buffers only when enabled.
        /// Pipeline.ProcessEightChannel then fills output, and sourceOffset resets so ReadCore
        /// starts from the block's first frame.
        /// </summary>
        private void RenderBlock()
        {
            int available = Math.Min(queue.Count, StereoEffectChain.BlockSize);
            for (int index = 0; index < available; index++) sourceBlock[index] = queue.Dequeue();
            for (int index = available; index < StereoEffectChain.BlockSize; index++) sourceBlock[index] = 0f;
            if (available < StereoEffectChain.BlockSize) paddedSilenceBlocks++;
            effectChain.Process(sourceBlock, renderedFront, renderedRear);
            ClearLiveBuffers(StereoEffectChain.BlockSize);
            // Holding lockObject keeps LoadLoopFiles or Dispose from swapping the loop mid-mix.
            lock (lockObject) if (clipEnabled) liveAudioLoop?.MixInto(liveLeft, liveRight, StereoEffectChain.BlockSize, liveAudioGain);
            Pipeline.ProcessEightChannel(renderedFront, renderedRear, liveLeft, liveRight, output);
            sourceOffset = 0;
            renderedBlocks++;
        }

        private void ClearLiveBuffers(int count)
        {
            lock (lockObject)
            {
                Array.Clear(liveLeft, 0, count);
                Array.Clear(liveRight, 0, count);
            }
        }

        /// <summary>
        /// Averages each left/right pair, treating non-finite values as 0 and clamping to ±1, so
        /// (0.8, NaN) gives 0.4. Destination frames the input can't cover are zeroed.
        /// </summary>
        private static void DownmixToMono(ReadOnlySpan<float> pcm, Span<float> destination)
        {
            int frames = Math.Min(destination.Length, pcm.Length / 2);
            for (int frame = 0; frame < frames; frame++)
            {
                float left = float.IsFinite(pcm[frame * 2]) ? pcm[frame * 2] : 0f;
                float right = float.IsFinite(pcm[frame * 2 + 1]) ? pcm[frame * 2 + 1] : 0f;
                destination[frame] = Math.Clamp((left + right) * 0.5f, -1f, 1f);
            }
            if (frames < destination.Length) destination[frames..].Clear();
        }

        /// <summary>
        /// Discards the oldest frames beyond the current request plus 1,024, bounding latency. With
        /// 512 frames requested, the queue keeps at most 1,536.
        /// </summary>
        private void LimitQueue(int upcomingFrames)
        {
            int maxFrames = upcomingFrames + 1024;
            while (queue.Count > maxFrames) queue.Dequeue();
        }

        /// <summary>
        /// Holds every given file decoded back to back as left and right arrays at the output rate,
        /// and plays them in an endless cycle from one cursor.
        /// </summary>
        private sealed class BgmFileLoop : IDisposable
        {
            private readonly float[] left;
            private readonly float[] right;
            private int cursor;

            public BgmFileLoop(IReadOnlyList<string> paths, int sampleRate)
            {
                List<float> leftSamples = new(), rightSamples = new();
                // Files are appended in list order; one that no longer exists is skipped.
                foreach (string path in paths.Where(File.Exists)) Decode(path, sampleRate, leftSamples, rightSamples);
                // Throws when nothing decoded, which LoadLoopFiles catches and logs.
                if (leftSamples.Count == 0) throw new InvalidDataException(StringTable.BgmNoDecodableFiles());
                left = leftSamples.ToArray();
                right = rightSamples.ToArray();
            }

            /// <summary>
            /// Adds gain-scaled samples rather than writing them, so the targets must be cleared
            /// first. On wrap, index 0 is used and cursor set to 1: with length 3 and cursor 3, it
            /// plays index 0 next, then 1. A non-finite gain gives silence, and a gain above 2 is
            /// capped.
            /// </summary>
            public void MixInto(float[] targetLeft, float[] targetRight, int count, float gain)
            {
                if (count <= 0 || gain <= 0f || left.Length == 0) return;
                float appliedGain = float.IsFinite(gain) ? Math.Clamp(gain, 0f, 2f) : 0f;
                for (int frame = 0; frame < count; frame++)
                {
                    int index = cursor++;
                    if (index >= left.Length) { cursor = 1; index = 0; }
                    targetLeft[frame] += left[index] * appliedGain;
                    targetRight[frame] += right[index] * appliedGain;
                }
            }

            /// <summary>
            /// Resamples with WdlResamplingSampleProvider only when the file's rate differs. Mono
            /// files are copied to both sides, and channels past the second are dropped. The buffer
            /// holds 4,096 frames of the file's channel count, at least 1,024 samples.
            /// </summary>
            private static void Decode(string path, int sampleRate, List<float> left, List<float> right)
            {
                using var reader = new AudioFileReader(path);
                ISampleProvider provider = reader;
                if (provider.WaveFormat.SampleRate != sampleRate)
                    provider = new WdlResamplingSampleProvider(provider, sampleRate);
                int channels = Math.Max(1, provider.WaveFormat.Channels);
                float[] buffer = new float[Math.Max(1024, channels * 4096)];
                while (true)
                {
                    int read = provider.Read(buffer, 0, buffer.Length); if (read <= 0) return;
                    int frames = read / channels;
                    for (int frame = 0; frame < frames; frame++)
                    {
                        int source = frame * channels; float l = Sanitize(buffer[source]);
                        float r = channels > 1 ? Sanitize(buffer[source + 1]) : l;
                        left.Add(l); right.Add(r);
                    }
                }
            }

            private static float Sanitize(float value) => float.IsFinite(value) ? value : 0f;

            /// <summary>
            /// Only rewinds the cursor to the start of the decoded audio.
            /// </summary>
            public void Dispose() => cursor = 0;
        }
    }
}
