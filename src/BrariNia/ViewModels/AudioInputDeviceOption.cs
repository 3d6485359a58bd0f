/*
 * ToString returns the display name, so a combo box without a template shows it.
 */
namespace BrariNia.ViewModels;

/// <summary>输入设备下拉框的一项：WaveIn 设备编号（−1 = 跟随系统默认麦克风）与显示名称。</summary>
public sealed record AudioInputDeviceOption(int Index, string DisplayName)
{
    public override string ToString() => DisplayName;
}
