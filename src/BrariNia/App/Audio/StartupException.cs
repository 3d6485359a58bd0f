using Localization;

namespace App.Audio;

/// <summary>
/// 音频启动失败：包住原始异常，记下失败时所处的 <see cref="Grade"/>，并给出中文 / 维吾尔文说明。
/// 引擎抛出的本异常再经页面包装时保留引擎记下的阶段。
/// </summary>
public sealed class StartupException : Exception
{
    private StartupException(Exception inner, Grade stage)
        : base(Text(stage, inner, false), inner)
    {
        Stage = stage;
    }

    /// <summary>失败时所处的启动阶段。</summary>
    public Grade Stage { get; }

    /// <summary>
    /// An existing StartupException is returned unchanged, and the stage passed in is ignored. This
    /// keeps the stage the engine recorded.
    /// </summary>
    public static StartupException Create(Exception exception, Grade stage) =>
        exception as StartupException ?? new StartupException(exception, stage);

    /// <summary>界面文本：阶段说明加原始原因。</summary>
    public string ToDisplayString(bool uyghur) => Text(Stage, InnerException!, uyghur);

    private static string Text(Grade stage, Exception inner, bool uyghur)
    {
        // Stages not listed here get the generic prefix.
        string prefix = stage switch
        {
            Grade.Device => uyghur ? StringTable.StartStageDeviceUg() : StringTable.StartStageDevice(),
            Grade.Engine => uyghur ? StringTable.StartStageEngineUg() : StringTable.StartStageEngine(),
            Grade.Capture => uyghur ? StringTable.StartStageCaptureUg() : StringTable.StartStageCapture(),
            Grade.Output => uyghur ? StringTable.StartStageOutputUg() : StringTable.StartStageOutput(),
            _ => uyghur ? StringTable.StartStageGenericUg() : StringTable.StartStageGeneric()
        };
        // No separator is added, so each prefix string has to carry its own punctuation.
        return prefix + inner.Message;
    }
}
