/*
 * Converts a float sample stream of any channel count to interleaved 32-bit float bytes with the
 * same or fewer channels. Read pulls the matching number of source frames into a reused buffer and
 * writes one clamped sample per output channel. When an eight-or-more channel source is reduced to
 * one or two channels, channels 0–3 are folded into a stereo pair and routed through MapStereoPair
 * by the mode delegate.
 */
using System;
using NAudio.Wave;
namespace App.Audio
{
    internal sealed class ChannelMapper : IWaveProvider
    {
        private readonly ISampleProvider source;
        private readonly int sourceChannels;
        private readonly int outputChannels;
        private readonly Func<Level> outputMode;
        private readonly WaveFormat waveFormat; private float[] sourceBuffer = Array.Empty<float>();
        public ChannelMapper(ISampleProvider source, int outputChannels, Func<Level>? outputMode = null)
        {
            this.source = source;
            sourceChannels = Math.Max(1, source.WaveFormat.Channels);
            // Asking for 8 channels from a stereo source yields 2.
            this.outputChannels = Math.Clamp(outputChannels, 1, sourceChannels);
            this.outputMode = outputMode ?? (() => Level.SamePhase);
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, this.outputChannels);
        }
        public WaveFormat WaveFormat => waveFormat;
        public int Read(byte[] buffer, int offset, int count)
        {
            int outputBlock = outputChannels * sizeof(float);
            // Requests are counted in whole frames; a count under one frame returns 0.
            int requestedFrames = count / outputBlock; if (requestedFrames <= 0) return 0;
            int requestedSourceSamples = checked(requestedFrames * sourceChannels);
            if (sourceBuffer.Length < requestedSourceSamples) sourceBuffer = new float[requestedSourceSamples];
            int sourceFrames = source.Read(sourceBuffer, 0, requestedSourceSamples) / sourceChannels;
            // Only frames the source actually delivered are written and counted in the return
            // value.
            Span<byte> destination = buffer.AsSpan(offset, sourceFrames * outputBlock);
            for (int frame = 0; frame < sourceFrames; frame++)
            {
                int sourceBase = frame * sourceChannels;
                for (int output = 0; output < outputChannels; output++)
                {
                    float sample;
                    // Example: channels 2 and 3 at 0.5 and 0.2, with channels 0 and 1 at 0.4 and
                    // 0.0, give left 0.68 and right 0.2 before routing. The mode delegate is
                    // called for every sample.
                    if (outputChannels <= 2 && sourceChannels >= 8)
                    {
                        float left = sourceBuffer[sourceBase + 2] + sourceBuffer[sourceBase] * 0.45f;
                        float right = sourceBuffer[sourceBase + 3] + sourceBuffer[sourceBase + 1] * 0.45f;
                        var (routedLeft, routedRight) = MapStereoPair(left, right, outputMode());
                        sample = output == 0 ? routedLeft : routedRight;
                    }
                    else
                    {
                        // Index clamping keeps small sources in range. With a stereo source,
                        // min(2,1) and min(3,1) are both 1, so each output channel copies source
                        // channel 1.
                        sample = output switch
                        {
                            0 => outputChannels == 1 ? (sourceBuffer[sourceBase + Math.Min(2, sourceChannels - 1)] + sourceBuffer[sourceBase + Math.Min(3, sourceChannels - 1)]) * 0.5f : sourceBuffer[sourceBase + Math.Min(2, sourceChannels - 1)],
                            1 => sourceBuffer[sourceBase + Math.Min(3, sourceChannels - 1)],
                            _ => sourceBuffer[sourceBase + Math.Min(output, sourceChannels - 1)]
                        };
                    }
                    sample = Math.Clamp(sample, -1f, 1f);
                    // NaN survives Math.Clamp, so the finite check afterwards writes 0 in its
                    // place.
                    BitConverter.TryWriteBytes(destination.Slice((frame * outputChannels + output) * sizeof(float), sizeof(float)), float.IsFinite(sample) ? sample : 0f);
                }
            }
            return sourceFrames * outputBlock;
        }
        /// <summary>
        /// SamePhase copies left to both sides, LeftOnly and RightOnly silence the other side, and
        /// InvertedReference passes the pair unchanged. Any other value acts like SamePhase.
        /// </summary>
        internal static (float Left, float Right) MapStereoPair(float left, float right, Level mode) => mode switch
        {
            Level.SamePhase => (left, left),
            Level.LeftOnly => (left, 0f),
            Level.RightOnly => (0f, right),
            Level.InvertedReference => (left, right),
            _ => (left, left)
        };
    }
}
