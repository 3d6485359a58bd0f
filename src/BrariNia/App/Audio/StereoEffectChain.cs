/*
 * Turns 512-sample mono blocks at 48 kHz into a front signal and a polarity-inverted rear signal.
 * Process runs in a fixed order: level-adaptive input gain, a 120 Hz one-pole stage, pre-gain with
 * peak normalisation, and two tanh saturation passes. Each side then goes through a two-stage 180
 * Hz lowpass and a 2 kHz high shelf, followed by smoothed output gain and a shared 0.98 ceiling.
 * Gains and filter histories persist across calls, so successive blocks are treated as one
 * continuous stream.
 */
using System;
using Localization;

namespace App.Audio
{
    internal sealed class StereoEffectChain : IDisposable
    {
        public const int SampleRate = 48000;
        public const int BlockSize = 512;
        public const float InitialGain = 0f;
        /// <summary>
        /// Quiet input (RMS below 0.012) aims for gain 0.22 instead of 1.35; below 0.008 that
        /// target is also scaled down, to no less than 5 %.
        /// </summary>
        private const float QuietThreshold = 0.012f;
        private const float SilenceThreshold = 0.008f;
        private const float SilenceFloor = 0.05f;
        private const float QuietTarget = 0.22f;
        private const float ActiveTarget = 1.35f;
        private const float AttackRate = 0.1f;
        private const float ReleaseRate = 0.18f;
        private const float PreGain = 1.6f;
        private const float PeakCeiling = 1f;
        private const float SaturationTargetRms = 0.18f;
        private const float MinDrive = 0.85f;
        private const float MaxDrive = 1.85f;
        private const float RumbleCutoffHz = 120f;
        private const float CrossoverHz = 180f;
        private const float ShelfHz = 2000f;
        private const float ShelfGainDb = 2f;
        /// <summary>
        /// About −22 dBFS RMS target for the front output.
        /// </summary>
        private const float OutputTargetRms = 0.0794f;
        private const float MinOutputGain = 0.05f;
        private const float MaxOutputGain = 4f;
        private const float OutputAttack = 0.035f;
        private const float OutputRelease = 0.12f;
        private const float OutputCeiling = 0.98f;
        private const float Epsilon = 1e-12f;

        private readonly Action<string> log;
        private readonly OnePoleLowpass rumbleFilter;
        private readonly Biquad frontStage1;
        private readonly Biquad frontStage2;
        private readonly Biquad frontShelf;
        private readonly Biquad rearStage1;
        private readonly Biquad rearStage2;
        private readonly Biquad rearShelf;
        private readonly float[] work = new float[BlockSize];
        private readonly float[] front = new float[BlockSize];
        private readonly float[] rear = new float[BlockSize];
        /// <summary>
        /// Both gains start at 1 and move a fraction of the way toward their targets each block.
        /// </summary>
        private float inputGain = 1f;
        private float outputGain = 1f;

        public StereoEffectChain(Action<string> log = null)
        {
            this.log = log;
            try
            {
                // A failed AudioProcessor.Initialize is logged with the innermost exception and
                // rethrown, so no chain is created.
                AudioProcessor.Initialize();
            }
            catch (Exception ex)
            {
                AppLog.Write(StringTable.AudioLogCategory(), StringTable.EffectInitFailed() + ex.GetBaseException().GetType().Name + StringTable.EffectInitSeparator() + ex.GetBaseException().Message);
                throw;
            }
            rumbleFilter = new OnePoleLowpass(RumbleCutoffHz, SampleRate);
            // The Q values 0.5412 and 1.3066 cascade into a fourth-order Butterworth lowpass.
            // Front and rear get separate instances because each Biquad keeps its own history.
            frontStage1 = Biquad.CreateLowpass(SampleRate, CrossoverHz, 0.5411961f);
            frontStage2 = Biquad.CreateLowpass(SampleRate, CrossoverHz, 1.306563f);
            frontShelf = Biquad.CreateHighShelf(SampleRate, ShelfHz, ShelfGainDb);
            rearStage1 = Biquad.CreateLowpass(SampleRate, CrossoverHz, 0.5411961f);
            rearStage2 = Biquad.CreateLowpass(SampleRate, CrossoverHz, 1.306563f);
            rearShelf = Biquad.CreateHighShelf(SampleRate, ShelfHz, ShelfGainDb);
            log?.Invoke(StringTable.EffectChainReady());
        }

        /// <summary>
        /// Throws if any span is shorter than 512. Only the first 512 samples are used, and input
        /// is copied into work so the caller's data is not changed.
        /// </summary>
        public void Process(ReadOnlySpan<float> input, Span<float> left, Span<float> right)
        {
            if (input.Length < BlockSize || left.Length < BlockSize || right.Length < BlockSize)
                throw new ArgumentException(StringTable.EffectBlockTooShort());
            input.Slice(0, BlockSize).CopyTo(work);

            float inputRms = Rms(work);
            // Example: input RMS 0.004 is below 0.008, so the target is 0.22 × 0.5 = 0.11. From
            // gain 1, the release rate 0.18 gives 1 + 0.18 × (0.11 − 1) ≈ 0.84.
            float target = inputRms < QuietThreshold ? QuietTarget : ActiveTarget;
            if (inputRms < SilenceThreshold)
                target *= ClampRange(inputRms / SilenceThreshold, SilenceFloor, 1f);
            float rate = target > inputGain ? AttackRate : ReleaseRate;
            inputGain += rate * (target - inputGain);

            rumbleFilter.Filter(work);
            float peak = 0f;
            for (int i = 0; i < BlockSize; i++)
            {
                float sample = work[i] * inputGain * PreGain;
                work[i] = sample;
                peak = MathF.Max(peak, MathF.Abs(sample));
            }
            // Scaling to a peak of 1 keeps the following tanh inputs within ±1, where tanh(1) ≈
            // 0.76.
            if (peak > PeakCeiling)
            {
                float scale = PeakCeiling / peak;
                for (int i = 0; i < BlockSize; i++) work[i] *= scale;
            }
            for (int i = 0; i < BlockSize; i++) work[i] = MathF.Tanh(work[i]);

            // Drive pushes the saturated block toward RMS 0.18. RMS 0.1 gives 1.8, while RMS 0.05
            // would give 3.6 and is capped at 1.85.
            float drive = ClampRange(SaturationTargetRms / (Rms(work) + Epsilon), MinDrive, MaxDrive);
            for (int i = 0; i < BlockSize; i++) work[i] = MathF.Tanh(work[i] * drive);

            for (int i = 0; i < BlockSize; i++)
            {
                front[i] = work[i];
                // The rear starts as the negated front, and both sides pass through identical
                // filters, so the rear output is the front's negation.
                rear[i] = -work[i];
            }
            ApplyChain(front, frontStage1, frontStage2, frontShelf);
            ApplyChain(rear, rearStage1, rearStage2, rearShelf);

            // Output gain follows the front RMS only and is applied to both sides. Front RMS 0.04
            // gives a target of 1.985, and from 1 the attack rate 0.035 moves the gain to about
            // 1.034.
            float gainTarget = ClampRange(OutputTargetRms / (Rms(front) + Epsilon), MinOutputGain, MaxOutputGain);
            float gainRate = gainTarget > outputGain ? OutputAttack : OutputRelease;
            outputGain += gainRate * (gainTarget - outputGain);
            for (int i = 0; i < BlockSize; i++)
            {
                front[i] *= outputGain;
                rear[i] *= outputGain;
            }

            float outputPeak = 0f;
            for (int i = 0; i < BlockSize; i++)
                outputPeak = MathF.Max(outputPeak, MathF.Max(MathF.Abs(front[i]), MathF.Abs(rear[i])));
            // One scale is applied to both sides, so their balance is kept when the louder side
            // exceeds 0.98.
            if (outputPeak > OutputCeiling)
            {
                float scale = OutputCeiling / outputPeak;
                for (int i = 0; i < BlockSize; i++)
                {
                    front[i] *= scale;
                    rear[i] *= scale;
                }
            }
            front.AsSpan().CopyTo(left);
            rear.AsSpan().CopyTo(right);
        }

        public void Dispose()
        {
        }

        private static void ApplyChain(float[] samples, Biquad first, Biquad second, Biquad third)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                float value = first.Step(samples[i]);
                value = second.Step(value);
                samples[i] = third.Step(value);
            }
        }

        /// <summary>
        /// Non-finite samples count as 0, and an empty span divides by 1. The epsilon keeps the
        /// result strictly positive.
        /// </summary>
        private static float Rms(ReadOnlySpan<float> samples)
        {
            double sum = 0d;
            for (int i = 0; i < samples.Length; i++)
            {
                float value = float.IsFinite(samples[i]) ? samples[i] : 0f;
                sum += value * value;
            }
            return (float)Math.Sqrt(sum / Math.Max(1, samples.Length) + Epsilon);
        }

        private static float ClampRange(float value, float min, float max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Computes y[n] = c·(y[n−1] + x[n] − x[n−1]), which passes changes and removes steady
        /// offset and content well below the cutoff. Its history carries over between blocks.
        /// </summary>
        private sealed class OnePoleLowpass
        {
            private readonly float coefficient;
            private float previousInput;
            private float previousOutput;

            public OnePoleLowpass(float cutoffHz, int sampleRate)
            {
                // For 120 Hz at 48 kHz, rc ≈ 0.001326 s and the coefficient ≈ 0.985.
                float rc = 1f / (6.2831855f * cutoffHz);
                coefficient = rc / (rc + 1f / sampleRate);
            }

            public void Filter(float[] samples)
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    float value = coefficient * (previousOutput + samples[i] - previousInput);
                    previousInput = samples[i];
                    previousOutput = value;
                    samples[i] = float.IsFinite(value) ? value : 0f;
                }
            }
        }

        /// <summary>
        /// Second-order filter in transposed direct form II; z1 and z2 carry state between samples
        /// and blocks.
        /// </summary>
        private sealed class Biquad
        {
            private readonly float b0;
            private readonly float b1;
            private readonly float b2;
            private readonly float a1;
            private readonly float a2;
            private float z1;
            private float z2;

            private Biquad(float b0, float b1, float b2, float a1, float a2)
            {
                this.b0 = b0;
                this.b1 = b1;
                this.b2 = b2;
                this.a1 = a1;
                this.a2 = a2;
            }

            public float Step(float input)
            {
                float output = b0 * input + z1;
                z1 = b1 * input - a1 * output + z2;
                z2 = b2 * input - a2 * output;
                // A non-finite output is returned as 0.
                if (!float.IsFinite(output)) return 0f;
                return output;
            }

            /// <summary>
            /// Lowpass coefficients with every term divided by a0, so the recurrence in Step needs
            /// no a0. At 180 Hz and 48 kHz, omega ≈ 0.0236 rad.
            /// </summary>
            public static Biquad CreateLowpass(int sampleRate, float frequency, float q)
            {
                float omega = 6.2831855f * frequency / sampleRate;
                float cos = MathF.Cos(omega);
                float alpha = MathF.Sin(omega) / (2f * q);
                float a0 = 1f + alpha;
                return new Biquad((1f - cos) * 0.5f / a0, (1f - cos) / a0, (1f - cos) * 0.5f / a0, -2f * cos / a0, (1f - alpha) / a0);
            }

            public static Biquad CreateHighShelf(int sampleRate, float frequency, float gainDb)
            {
                // amplitude is 10^(gainDb/40), the square root of the linear gain. So 2 dB gives
                // about 1.122, and a high-frequency boost of about 1.259.
                float amplitude = MathF.Pow(10f, gainDb / 40f);
                float omega = 6.2831855f * frequency / sampleRate;
                float cos = MathF.Cos(omega);
                float alpha = MathF.Sin(omega) * 0.5f * MathF.Sqrt(2f);
                float shelf = 2f * MathF.Sqrt(amplitude) * alpha;
                float a0 = amplitude + 1f - (amplitude - 1f) * cos + shelf;
                return new Biquad(
                    amplitude * (amplitude + 1f + (amplitude - 1f) * cos + shelf) / a0,
                    -2f * amplitude * (amplitude - 1f + (amplitude + 1f) * cos) / a0,
                    amplitude * (amplitude + 1f + (amplitude - 1f) * cos - shelf) / a0,
                    2f * (amplitude - 1f - (amplitude + 1f) * cos) / a0,
                    (amplitude + 1f - (amplitude - 1f) * cos - shelf) / a0);
            }
        }
    }
}
