/*
 * Cleans, compresses and peak-limits blocks of mono float samples in place, and publishes a status
 * that another thread can poll. Process sanitizes the block and points the private buffered
 * provider at that same array. NAudio's SimpleCompressorEffect then pulls from it and writes back
 * over it, after which Process hard-clips the result and measures the energy change.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace App.Audio;

public readonly record struct CompressorStatus(bool Enabled, float ReductionDb, bool PeakLimited);

public sealed class AudioCompressor
{
    /// <summary>
    /// Replays one caller-owned block to the compressor. Read returns fewer samples than asked once
    /// the block is used up, and SetBuffer must be called before each pass to rewind it.
    /// </summary>
    private sealed class BufferedSampleProvider(int sampleRate) : ISampleProvider
    {
        private float[] _buffer = Array.Empty<float>();

        private int _position;

        private int _count;

        private readonly WaveFormat _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);

        public WaveFormat WaveFormat => _waveFormat;

        public void SetBuffer(float[] samples, int count)
        {
            _buffer = samples;
            _count = count;
            _position = 0;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int toCopy = Math.Min(count, _count - _position);
            Array.Copy(_buffer, _position, buffer, offset, toCopy);
            _position += toCopy;
            return toCopy;
        }
    }

    private readonly BufferedSampleProvider _source;

    private readonly SimpleCompressorEffect _compressor;

    private float _reductionDb;

    private int _peakLimited;

    /// <summary>
    /// Enabled is always true; the volatile reads pair with the writes at the end of Process.
    /// </summary>
    public CompressorStatus Status => new CompressorStatus(Enabled: true, Volatile.Read(in _reductionDb), Volatile.Read(in _peakLimited) != 0);

    public AudioCompressor(int sampleRate)
    {
        _source = new BufferedSampleProvider(sampleRate);
        _compressor = new SimpleCompressorEffect(_source)
        {
            Enabled = true,
            Threshold = -18.0,
            Ratio = 0.5,
            Attack = 10.0,
            Release = 180.0,
            MakeUpGain = 1.0
        };
    }

    public void Process(float[] samples, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count, Localization.StringTable.CompressorCountParamName());
        if (count > samples.Length)
        {
            throw new ArgumentOutOfRangeException(Localization.StringTable.CompressorCountParamName());
        }
        // An empty block returns before the status writes, so Status keeps the previous block's
        // values.
        if (count == 0)
        {
            return;
        }

        double energyBefore = 0.0;
        double energyAfter = 0.0;
        for (int i = 0; i < count; i++)
        {
            samples[i] = (float.IsFinite(samples[i]) ? Math.Clamp(samples[i], -1f, 1f) : 0f);
            energyBefore += samples[i] * samples[i];
        }
        _source.SetBuffer(samples, count);
        _compressor.Read(samples, 0, count);
        bool peakLimited = false;
        for (int i = 0; i < count; i++)
        {
            float compressed = samples[i];
            float limited = (float.IsFinite(compressed) ? Math.Clamp(compressed, -0.8f, 0.8f) : 0f);
            peakLimited |= limited != compressed;
            samples[i] = limited;
            energyAfter += limited * limited;
        }

        // The energy ratio in decibels plus one, floored at zero: if a quarter of the energy is
        // left, this gives 1 + 10·log10(4) ≈ 7.02. Near-silent input or output reports 0.
        Volatile.Write(ref _reductionDb, (energyBefore > 1e-12 && energyAfter > 1e-12) ? (float)Math.Max(0.0, 1.0 + 10.0 * Math.Log10(energyBefore / energyAfter)) : 0f);
        Volatile.Write(ref _peakLimited, peakLimited ? 1 : 0);
    }
}
