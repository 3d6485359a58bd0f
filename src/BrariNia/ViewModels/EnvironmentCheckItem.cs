using CommunityToolkit.Mvvm.ComponentModel;

namespace BrariNia.ViewModels;

/// <summary>
/// 单个检测项。
/// </summary>
public partial class EnvironmentCheckItem : ObservableObject
{
    private bool isUyghur;
    private readonly string baseTitle;

    public EnvironmentCheckItem(string key, string title, bool isUyghur)
    {
        this.isUyghur = isUyghur;
        Key = key;
        baseTitle = title;
        // baseTitle is kept so ApplyLanguage can switch back to the untranslated title.
        Title = isUyghur ? EnvironmentCheckViewModel.ResolveLabel(title) : title;
        RepairText = isUyghur ? "ئوڭشا" : "修复";
        Detail = isUyghur ? "تەكشۈرۈشتە" : "检测中";
        State = CheckState.Unknown;
    }

    public string Key { get; }
    public string Title { get; private set; }
    public string RepairText { get; private set; }
    [ObservableProperty]
    private CheckState state;
    public string Detail { get; private set; }
    /// <summary>Microsoft Edge 检测项不提供修复按钮；其他检测结果为失败/警告时显示修复按钮。</summary>
    public bool CanRepair => Key != "Edge" && (State == CheckState.Warning || State == CheckState.Error);
    public string StateText => isUyghur
        ? (State == CheckState.Ok ? "ماقۇل" : State == CheckState.Warning ? "ئاگاھلاندۇرۇش" : State == CheckState.Error ? "مەغلۇپ" : "تەكشۈرۈشتە")
        : (State == CheckState.Ok ? "通过" : State == CheckState.Warning ? "警告" : State == CheckState.Error ? "失败" : "检测中");

    /// <summary>
    /// Only State notifies by itself. Detail, StateText and CanRepair are plain properties, so they
    /// are raised here, and any new setter must do the same.
    /// </summary>
    public void Set(CheckState state, string detail)
    {
        State = state;
        Detail = detail;
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(CanRepair));
    }

    public void ApplyLanguage(bool isUyghur)
    {
        this.isUyghur = isUyghur;
        Title = isUyghur ? EnvironmentCheckViewModel.ResolveLabel(baseTitle) : baseTitle;
        RepairText = isUyghur ? "ئوڭشا" : "修复";
        // An empty name refreshes every binding. Detail keeps its previous language until the next
        // Set.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>检测项状态；名称写入诊断报告。</summary>
public enum CheckState
{
    /// <summary>
    /// Member names appear in the diagnostic report, so renaming them changes report output.
    /// </summary>
    Unknown,
    Ok,
    Warning,
    Error
}
