using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrariNia.ViewModels;

/// <summary>
/// 一括文字起こしのファイル単位状態。
/// </summary>
public partial class BatchFileItem : ObservableObject
{
    public string FilePath { get; }
    public string FileName { get; }

    /// <summary>出力フォルダ (デフォルトは入力と同じ、変更可)。</summary>
    public string OutputPath { get; set; } = "";

    [ObservableProperty]
    private BatchStatus _status;

    [ObservableProperty]
    private string _statusText = "";

    public BatchFileItem(string path)
    {
        FilePath = path;
        FileName = Path.GetFileName(path);
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        OutputPath = Path.Combine(dir, name + "_mockup");
    }
}

public enum BatchStatus { Pending, Processing, Success, Failed }
