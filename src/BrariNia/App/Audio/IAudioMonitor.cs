/*
 * Lets a page stop whichever audio engine it holds without knowing its type.
 */
namespace App.Audio;

/// <summary>页面当前使用的音频引擎（页面只需把它停下）。</summary>
public interface IAudioMonitor
{
    void Stop();
}
