/*
 * Tracks one batch input file: its path, file name, default output path, and a status and status
 * text that raise change notifications.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrariNia.ViewModels;

/// <summary>
/// 批量视频处理中单个文件的状态。
/// </summary>
public partial class BatchFileItem : ObservableObject
{
    public string FilePath { get; }
    public string FileName { get; }

    /// <summary>输出文件路径（默认在输入文件所在目录，可修改）。</summary>
    public string OutputPath { get; set; } = "";

    /// <summary>
    /// Starts as Pending, the enum's zero value.
    /// </summary>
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
        // Keeps the input directory and drops the extension, so /v/clip.mp4 gives /v/clip_mockup.
        OutputPath = Path.Combine(dir, name + "_mockup");
    }
}

public enum BatchStatus { Pending, Processing, Success, Failed }
