using Localization;
using NAudio.Wave;

namespace App.Audio;

/// <summary>录音器（<see cref="AudioRecorder"/>）的采集与输出格式。</summary>
internal sealed class RecorderOptions
{
    /// <summary>内部统一处理的采样率。</summary>
    public int CanonicalSampleRate { get; set; } = 48000;

    /// <summary>内部统一处理的声道数；录音器按每帧两个样本（左右）排布，须为 2。</summary>
    public int CanonicalChannels { get; set; } = 2;

    /// <summary>交给调用方的采样率。</summary>
    public int TargetSampleRate { get; set; } = 48000;

    /// <summary>WaveIn 缓冲长度（毫秒）。</summary>
    public int BufferMilliseconds { get; set; } = 50;

    /// <summary>严格平均缩混时最多取用的输入声道数。</summary>
    public int MaxDownmixChannels { get; set; } = 2;

    /// <summary>输出 32 位浮点单声道（否则 16 位单声道）。</summary>
    public bool OutputFloat32Mono { get; set; }

    /// <summary>输出 32 位浮点立体声。</summary>
    public bool OutputFloat32Stereo { get; set; }

    /// <summary>缩混为单声道时取各声道的算术平均。</summary>
    public bool UseStrictAverageDownmix { get; set; }

    /// <summary>立体声麦克风保护：左右相关性差时只取较强的一路。</summary>
    public bool UseLiveStereoMicProtection { get; set; }

    /// <summary>多声道输入时按信号强度挑选参与缩混的声道。</summary>
    public bool UseAdaptiveInputChannelSelection { get; set; }

    /// <summary>指定的 WaveIn 设备编号；为空时用系统默认麦克风。</summary>
    public int? PreferredDeviceNumber { get; set; }
}

/// <summary>录音器实际打开的采集格式，以及它交给调用方的格式。</summary>
internal sealed record RecorderFormatInfo(
    string? DeviceName,
    string ApiName,
    int SourceSampleRate,
    int SourceBitsPerSample,
    int SourceChannels,
    WaveFormatEncoding SourceEncoding,
    int CanonicalSampleRate,
    int CanonicalChannels,
    int TargetSampleRate,
    bool OutputFloat32Mono,
    bool OutputFloat32Stereo)
{
    /// <summary>一行日志文本：接口、设备、源格式 → 输出格式。</summary>
    public string Describe()
    {
        // If both output flags are set, the stereo one takes precedence, matching the order of the
        // checks here.
        string output = OutputFloat32Stereo ? "float32 x2" : OutputFloat32Mono ? "float32 x1" : "pcm16 x1";
        // Source format comes first, then the canonical rate and channels, then the target rate
        // and output sample type.
        return $"{ApiName} {DeviceName}{StringTable.AudioLogFieldSeparator()}{SourceSampleRate}{StringTable.AudioFormatHzSuffix()}{SourceBitsPerSample}{StringTable.AudioFormatBitsSuffix()}{SourceChannels}{StringTable.AudioFormatChannelsSuffix()}{SourceEncoding}"
            + $" → {CanonicalSampleRate}{StringTable.AudioFormatHzSuffix()}{CanonicalChannels}{StringTable.AudioFormatChannelsSuffix()}{TargetSampleRate}{StringTable.AudioFormatHzSuffix()}{output}";
    }
}
