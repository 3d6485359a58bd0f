/*
 * Immutable option records for camera device, output mode and video file choices, each holding
 * values fixed at construction.
 */
using System.IO;

namespace BrariNia.ViewModels;

public sealed class CameraDeviceOption
{
    public CameraDeviceOption(string name, string kind)
    {
        Name = name;
        Kind = kind;
    }
    public string Name { get; }
    public string Kind { get; }
}

public sealed class CameraOutputModeOption
{
    public CameraOutputModeOption(string name, bool isHighQuality)
    {
        Name = name;
        IsHighQuality = isHighQuality;
    }
    public string Name { get; }
    public bool IsHighQuality { get; }
}

public sealed class VideoFileOption
{
    public VideoFileOption(string filePath)
    {
        FilePath = filePath;
        // Path.GetFileName keeps only the part after the last directory separator. For example,
        // "clips/a.mp4" gives "a.mp4", and a path ending in a separator gives an empty name.
        FileName = Path.GetFileName(filePath);
    }
    public string FilePath { get; }
    public string FileName { get; }
}
