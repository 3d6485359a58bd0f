/*
 * Tests the static helpers of VideoProcessViewModel. They find ffmpeg under the app's tools
 * folder, derive output file names, and read clock values from ffmpeg log lines.
 */
using BrariNia.ViewModels;

namespace BrariNia.Tests;

public class VideoProcessTests
{
    [Fact]
    public void FindToolPath_PrefersFfmpegFolderThenToolsFolder()
    {
        // Real files are written under the test output directory, and the finally block removes
        // the whole tools folder.
        var tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        var inFolder = Path.Combine(tools, "ffmpeg", "ffmpeg.exe");
        var inTools = Path.Combine(tools, "ffmpeg.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(inFolder)!);
        try
        {
            // Empty files are enough here, since only their location matters.
            File.WriteAllText(inTools, "");
            File.WriteAllText(inFolder, "");
            Assert.Equal(inFolder, VideoProcessViewModel.FindToolPath());
            File.Delete(inFolder);
            Assert.Equal(inTools, VideoProcessViewModel.FindToolPath());
        }
        finally
        {
            Directory.Delete(tools, true);
        }
    }

    [Fact]
    public void BuildOutputFilePath_GivesBatchDefaultAnMp4ExtensionOnce()
    {
        // Starting from BatchFileItem's own default, only the final extension is replaced:
        // live.day1.mov becomes live.day1_mockup.mp4. Building again from that result leaves it
        // unchanged, and an empty path stays empty.
        var batchDefault = new BatchFileItem(Path.Combine("videos", "live.day1.mov")).OutputPath;

        var built = VideoProcessViewModel.BuildOutputFilePath(batchDefault);

        Assert.Equal(Path.Combine("videos", "live.day1_mockup.mp4"), built);
        Assert.Equal(built, VideoProcessViewModel.BuildOutputFilePath(built));
        Assert.Equal("", VideoProcessViewModel.BuildOutputFilePath(""));
    }

    [Fact]
    public void ParseFfmpegTime_ReadsProgressAndDurationClock()
    {
        // 00:01:02.50 parses to 62.5 seconds and 01:00:05.00 to 3605, while N/A yields null.
        Assert.Equal(62.5, VideoProcessViewModel.ParseFfmpegTime("frame=  50 fps=0.0 size=256kB time=00:01:02.50 bitrate=1.2kbits/s", "time="));
        Assert.Equal(3605, VideoProcessViewModel.ParseFfmpegTime("  Duration: 01:00:05.00, start: 0.000000", "Duration:"));
        Assert.Null(VideoProcessViewModel.ParseFfmpegTime("size=N/A time=N/A bitrate=N/A", "time="));
    }
}
