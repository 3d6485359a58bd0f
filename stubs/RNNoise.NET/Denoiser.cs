// Stand-in for RNNoise.NET.Denoiser (NuGet package YellowDogMan.RRNoise.NET, a wrapper around the RNNoise
// recurrent-network denoiser), which is not served here. Only the members App.Audio.DenoisingSampleProvider calls are
// written, with the package's shape: int Denoise(Span<float>, bool finish = true) works in place on 48 kHz mono floats
// in [-1, 1], 480 samples (10 ms) per frame, and returns the number of samples it processed.
// Instead of the neural network it applies a plain noise gate: it follows the noise floor of the frame levels and
// fades frames that stay close to that floor down to -20 dB, with the gain ramped across each frame.
namespace RNNoise.NET;

public sealed class Denoiser : IDisposable
{
    private const int FrameSize = 480;
    private const float OpenRatio = 3f;
    private const float ClosedGain = 0.1f;
    private const float FloorRise = 1.003f;
    private const float MinimumFloor = 1e-4f;

    private float noiseFloor = MinimumFloor;
    private float gain = 1f;

    /// <summary>Denoises whole 480-sample frames of <paramref name="buffer"/> in place; a shorter tail only when <paramref name="finish"/>.</summary>
    /// <returns>The number of samples processed.</returns>
    public int Denoise(Span<float> buffer, bool finish = true)
    {
        int processed = 0;
        while (buffer.Length - processed >= FrameSize || (finish && processed < buffer.Length))
        {
            int length = Math.Min(FrameSize, buffer.Length - processed);
            ProcessFrame(buffer.Slice(processed, length));
            processed += length;
        }

        return processed;
    }

    public void Dispose()
    {
    }

    private void ProcessFrame(Span<float> frame)
    {
        double energy = 0;
        foreach (float sample in frame)
            energy += float.IsFinite(sample) ? sample * sample : 0;
        float rms = (float)Math.Sqrt(energy / frame.Length);

        // The floor drops at once to a quieter frame and creeps up slowly, so speech does not raise it.
        noiseFloor = Math.Max(MinimumFloor, Math.Min(rms, noiseFloor * FloorRise));
        float target = rms >= noiseFloor * OpenRatio ? 1f : ClosedGain;

        float start = gain;
        for (int i = 0; i < frame.Length; i++)
        {
            float sample = float.IsFinite(frame[i]) ? frame[i] : 0f;
            float ramp = start + (target - start) * (i + 1) / frame.Length;
            frame[i] = Math.Clamp(sample * ramp, -1f, 1f);
        }

        gain = target;
    }
}
