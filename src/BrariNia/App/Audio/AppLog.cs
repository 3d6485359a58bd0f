using System.IO;
using System.Text;

namespace App.Audio;

/// <summary>
/// 程序日志：逐行追加到 <c>%LOCALAPPDATA%\BrariNia\logs\app.log</c>（与 network.log 同目录），
/// 写入失败时静默放弃，不影响调用方。环境检测导出诊断包时复制此文件。
/// </summary>
internal static class AppLog
{
    /// <summary>
    /// Serializes appends so lines written from different threads never interleave in the file.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariNia", "logs", "app.log");

    public static void Write(string category, object? message) => Append("INFO", category, message);

    public static void Warn(string category, object? message) => Append("WARN", category, message);

    public static void Error(string category, object? message) => Append("ERROR", category, message);

    private static void Append(string level, string category, object? message)
    {
        // The line is formatted before the lock is taken. A null message prints as nothing after
        // the category.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}{Environment.NewLine}";
        try
        {
            lock (Gate)
            {
                // This runs on every append, so a deleted logs folder is recreated. Only IO and
                // access errors are swallowed; any other exception still reaches the caller.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line, Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
