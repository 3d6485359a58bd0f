using System.Security.Cryptography;
using App.Audio;
using BrariNia.Models;
using BrariNia.Services;
using BrariNia.ViewModels;
using Localization;
using NAudio.Wave;

namespace BrariNia.Tests;

public class AudioPagesTests
{
    private const string Stats = "音频统计已更新";
    private const string StatsUg = "ئاۋاز سانلىق مەلۇماتى يېڭىلاندى";

    public static TheoryData<string, string, string, string> EngineLines => new()
    {
        { StringTable.MicCaptureStarted(), "麦克风采集已启动", "مىكروفون يىغىش باشلاندى", "success" },
        { StringTable.CableOutputStarted(), "虚拟声卡输出已启动", "ۋىرتۇئال ئاۋاز كارتىسى چىقىرىشى باشلاندى", "success" },
        { StringTable.RelayRunningNormally(), "✓ 音频统计已更新（链路正常）", "✓ " + StatsUg + " (ئۇلىنىش نورمال)", "success" },
        { StringTable.RelayCaptureStopped(), "⚠ 音频统计已更新（信号波动，正在重试）", "⚠ " + StatsUg + " (سىگنال تەۋرەندى، قايتا سىنىلىۋاتىدۇ)", "warn" },
        { StringTable.MicReconnected(), "音频链路已恢复", "ئاۋاز ئۇلىنىشى ئەسلىگە كەلدى", "ok" },
        { StringTable.RelayOutputRecoveryFailed(), "音频处理失败，请检查设备后重试", "ئاۋاز بىر تەرەپ قىلىش مەغلۇپ بولدى، ئۈسكۈنىنى تەكشۈرۈپ قايتا سىناڭ", "error" },
        { StringTable.CableBridgeStarted(), "▶ 音频统计已更新（运行中）", "▶ " + StatsUg + " (ئىشلەۋاتىدۇ)", "success" },
        { StringTable.RelayStarting(), "音频状态已更新", "ئاۋاز ھالىتى يېڭىلاندى", "ok" },
        { StringTable.AudioDeviceCheckLogPrefix() + "未检测到麦克风 https://h.example/a?token=1", "[提示] 设备检查：未检测到麦克风 ", "[提示] 设备检查：未检测到麦克风 ", "ok" },
        { "mediasoup transport dtlsParameters fingerprint", "[媒体服务] 内部诊断信息已隐藏", "[媒体服务] 内部诊断信息已隐藏", "ok" },
        { "mediasoup consumer resumed", "mediasoup consumer resumed", "mediasoup consumer resumed", "ok" },
    };

    [Theory]
    [MemberData(nameof(EngineLines))]
    public void LogSanitizer_MapsEachEngineMessageInBothLanguages(string line, string chinese, string uyghur, string kind)
    {
        Assert.Equal(chinese, AudioLogSanitizer.SanitizeLine(line, Stats));
        Assert.Equal(uyghur, AudioLogSanitizer.SanitizeLine(line, StatsUg));
        Assert.Equal(kind, new LogEntry(chinese).Kind);
    }

    [Fact]
    public void LivePackCatalogue_GroupsVoiceEntriesIntoOneProduct()
    {
        static VideohaoAudioProduct Entry(string key) => new() { Key = key, Name = key };
        var catalog = new VideohaoAudioCatalogResult { Industries = { new() { Products = { Entry("lipstick:male"), Entry("lipstick:female"), Entry("mask") } } } };

        LiveAudioPackService.GroupVoicePacks(catalog);

        var products = catalog.Industries[0].Products;
        Assert.Equal(new[] { "lipstick", "mask" }, products.Select(p => p.Key));
        Assert.Equal("lipstick:male", products[0].GetVoicePack(LiveAudioPack.MaleVoice)?.Key);
        Assert.Equal("lipstick:female", products[0].GetVoicePack(LiveAudioPack.FemaleVoice)?.Key);
        Assert.Equal("mask", products[1].GetVoicePack(LiveAudioPack.FemaleVoice)?.Key);
    }

    [Fact]
    public async Task LivePackVerification_KeepsAMatchingFileAndDeletesAWrongOne()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, [1, 2, 3]);
        var sha256 = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant();

        await LiveAudioPackService.VerifyAsync(path, new VideohaoAudioProduct { FileSize = 3, Sha256 = sha256 }, default);
        Assert.True(File.Exists(path));

        await Assert.ThrowsAsync<InvalidDataException>(() => LiveAudioPackService.VerifyAsync(path, new VideohaoAudioProduct { Sha256 = new string('0', 64) }, default));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void RelayOutputMeter_CountsAnOutputThatNeverReadAsStalled()
    {
        var meter = new LevelMeterProvider(new BufferedWaveProvider(new WaveFormat(44100, 16, 1)), 44100, Choice.Compatible, new object());

        Assert.Equal(long.MaxValue, meter.MillisecondsSinceLastRead);
    }
}
