/*
 * Keeps the background-music auto-match state as one immutable snapshot that each call replaces.
 * Configure changes only the reference level, Reset zeroes the other three fields, and Status
 * returns the current value.
 */
namespace App.Audio;

/// <summary>背景音乐自动匹配的状态：音乐与人声的电平、对音乐的修正（dB）以及校准的参考电平。</summary>
public readonly record struct BgmMeterSnapshot(float MusicRms, float VoiceRms, float CorrectionDb, float ReferenceRms);

/// <summary>
/// 背景音乐自动匹配的电平表：保存用户校准的参考电平（0 = 重新校准），
/// 换背景音乐时清掉已测得的电平与修正量。调用方在锁内使用。
/// </summary>
internal sealed class BgmMeter
{
    private BgmMeterSnapshot status;

    /// <param name="sampleRate">输出采样率；这里只保存电平，用不到它。</param>
    public BgmMeter(int sampleRate)
    {
    }

    public BgmMeterSnapshot Status => status;

    /// <summary>设定参考电平；非数或负值按 0（重新校准）处理。</summary>
    public void Configure(float reference)
    {
        // Example: NaN or infinity gives 0, −2 gives 0, and 0.4 stays 0.4.
        status = status with { ReferenceRms = float.IsFinite(reference) ? Math.Max(0f, reference) : 0f };
    }

    /// <summary>清掉测得的音乐 / 人声电平和修正量，保留参考电平。</summary>
    public void Reset()
    {
        status = new BgmMeterSnapshot(0f, 0f, 0f, status.ReferenceRms);
    }
}
