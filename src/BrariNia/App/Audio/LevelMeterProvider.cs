using Localization;
using NAudio.Wave;

namespace App.Audio;

/// <summary>
/// 抖音音频中转的输出级：在缓冲锁内从抖动缓冲读出麦克风数据，按 <see cref="Choice"/> 转成浮点单声道，
/// 数据不足时补静音（输出不断流），并报告输出电平、最近一次被读取的时间和欠载统计。
/// </summary>
internal sealed class LevelMeterProvider : ISampleProvider, IDisposable
{
    /// <summary>
    /// At 48000 Hz with float samples, the prebuffer is 48000 × 4 × 180 / 1000 = 34560 bytes. The
    /// padding cap is 48000 × 450 / 1000 = 21600 samples.
    /// </summary>
    private const int PrebufferMilliseconds = 180;
    private const int MaxPaddingMilliseconds = 450;

    private readonly BufferedWaveProvider source;
    private readonly object bufferLock;
    private readonly int bytesPerSample;
    private readonly int prebufferBytes;
    private readonly int maxPaddingSamples;
    private byte[] readBuffer = Array.Empty<byte>();
    private int paddingSamplesLeft;
    private long lastReadTicks;
    private long lastSignalTicks;
    private long readCalls;
    private long shortReads;
    private long shortSamples;

    public LevelMeterProvider(BufferedWaveProvider source, int sampleRate, Choice format, object bufferLock)
    {
        this.source = source;
        this.bufferLock = bufferLock;
        // The source buffer is read as mono, either float (HighFidelity) or 16-bit. The output is
        // always float mono.
        bytesPerSample = format == Choice.HighFidelity ? sizeof(float) : sizeof(short);
        prebufferBytes = sampleRate * bytesPerSample * PrebufferMilliseconds / 1000;
        maxPaddingSamples = sampleRate * MaxPaddingMilliseconds / 1000;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
    }

    public event Action<float>? OutputLevel;

    public WaveFormat WaveFormat { get; }

    /// <summary>最近 2 秒内输出过可闻信号。</summary>
    public bool HasRecentOutputSignal
    {
        get
        {
            long value = Interlocked.Read(ref lastSignalTicks);
            return value > 0 && DateTime.UtcNow.Ticks - value <= 2 * TimeSpan.TicksPerSecond;
        }
    }

    /// <summary>距输出端上次来读的毫秒数；尚未被读过时为 long.MaxValue（与 BgmSampleProvider 一致）。</summary>
    public long MillisecondsSinceLastRead
    {
        get
        {
            long value = Interlocked.Read(ref lastReadTicks);
            // Math.Max keeps the result from going negative if the clock steps back.
            return value <= 0 ? long.MaxValue : Math.Max(0, (DateTime.UtcNow.Ticks - value) / TimeSpan.TicksPerMillisecond);
        }
    }

    /// <summary>输出恢复后先送静音，直到抖动缓冲重新攒够启动时的预缓冲（最多 450 ms）。</summary>
    public void AddLatencyPadding()
    {
        Volatile.Write(ref paddingSamplesLeft, maxPaddingSamples);
    }

    /// <summary>读取次数与欠载统计（自上次报告以来），并清零。</summary>
    public string ReportAndReset()
    {
        long calls = Interlocked.Exchange(ref readCalls, 0);
        long shorts = Interlocked.Exchange(ref shortReads, 0);
        long missing = Interlocked.Exchange(ref shortSamples, 0);
        // Math.Max(1, …) guards against a zero rate. At 48000 Hz, 4800 missing samples report as
        // 100 ms.
        long missingMs = missing * 1000 / Math.Max(1, WaveFormat.SampleRate);
        return $"{StringTable.DiagReadCalls()}{calls}{StringTable.DiagShortReads()}{shorts}{StringTable.DiagShortMilliseconds()}{missingMs}";
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // This is stamped before the count check, so an empty read still counts as being read.
        Interlocked.Exchange(ref lastReadTicks, DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref readCalls);
        if (count <= 0)
            return 0;

        int samplesRead = 0;
        int pending = Volatile.Read(ref paddingSamplesLeft);
        int padding = pending;
        lock (bufferLock)
        {
            // The check and the read happen under the writer's lock, so BufferedBytes cannot
            // change between them. Padding stops early once the prebuffer is back.
            if (padding > 0 && source.BufferedBytes >= prebufferBytes)
                padding = 0;

            // While padding, the source is not read at all, which lets the jitter buffer refill.
            if (padding <= 0)
            {
                int bytes = count * bytesPerSample;
                if (readBuffer.Length < bytes)
                    readBuffer = new byte[bytes];
                samplesRead = source.Read(readBuffer, 0, bytes) / bytesPerSample;
            }
        }

        // CompareExchange only writes if no new AddLatencyPadding came in meanwhile, so a fresh
        // reset wins. Padding drops by count per call, e.g. 21600 samples in reads of 480 lasts 45
        // calls.
        if (pending > 0)
            Interlocked.CompareExchange(ref paddingSamplesLeft, Math.Max(0, padding - count), pending);

        double energy = 0;
        for (int i = 0; i < samplesRead; i++)
        {
            float sample = bytesPerSample == sizeof(float)
                ? BitConverter.ToSingle(readBuffer, i * sizeof(float))
                : BitConverter.ToInt16(readBuffer, i * sizeof(short)) / 32768f;
            if (!float.IsFinite(sample))
                sample = 0f;
            buffer[offset + i] = sample;
            energy += sample * sample;
        }

        if (samplesRead < count)
        {
            Array.Clear(buffer, offset + samplesRead, count - samplesRead);
            // Only unplanned shortfalls count as underruns. Silence sent during padding is not
            // counted.
            if (padding <= 0)
            {
                Interlocked.Increment(ref shortReads);
                Interlocked.Add(ref shortSamples, count - samplesRead);
            }
        }

        // RMS is taken over the whole count, including any padded silence, then doubled and
        // clamped to [0, 1]. For example, an RMS of 0.25 gives a level of 0.5.
        float level = Math.Clamp(MathF.Sqrt((float)(energy / count)) * 2f, 0f, 1f);
        OutputLevel?.Invoke(level);
        if (level > 0.0005f)
            Interlocked.Exchange(ref lastSignalTicks, DateTime.UtcNow.Ticks);
        // This always reports a full buffer, so the output stream never ends on its own.
        return count;
    }

    public void Dispose()
    {
        // Dispose only detaches the level listeners. The source buffer and the lock are not owned
        // here.
        OutputLevel = null;
    }
}
