/*
 * Drives a live-broadcast audio console. The user picks an industry, a product and a voice from a
 * remote catalog (or a local fallback file); the matching audio pack is downloaded, and on start
 * microphone capture plus that looping media are routed through a VirtualCableBridge while
 * background-music ducking is managed. Settings persist under one per-user registry key and are
 * reloaded by the constructor in a fixed order. Audio events arrive on background threads and
 * reach the UI only through Dispatch or QueueLevel, which coalesces meter updates. Every visible
 * string is chosen by L between Chinese and Uyghur, and ApplyLanguage refreshes all bindings at
 * once.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BrariNia.Models;
using BrariNia.Services;
using BrariNia.Views;
using App.Audio;
using AudioBridge;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Localization;
using Microsoft.Win32;

namespace BrariNia.ViewModels;

public partial class VideoLiveViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Registry subkey under HKEY_CURRENT_USER that holds every value named below. Reads open it
    /// read-only with OpenSubKey; writes go through CreateSubKey, which also creates the key if it
    /// is absent.
    /// </summary>
    private const string Key = @"Software\BrariNia";
    /// <summary>
    /// AlgorithmValue and the next constant are only ever deleted in this class, by
    /// RemoveLegacySettings and PersistBgmSettings. The current volume lives under
    /// V2MediaVolumeValue.
    /// </summary>
    private const string AlgorithmValue = "VideoLiveAlgorithmB2026";
    private const string MediaVolumeValue = "VideoLiveV1MediaVolume";
    private const string V2MediaVolumeValue = "VideoLiveV2MediaVolume";
    private const string AutomaticBgmValue = "VideoLiveBgmAutomatic";
    /// <summary>
    /// Holds restoredBgmReference as an invariant-culture string; LoadBgmSettings clamps it to 0..1
    /// when reading.
    /// </summary>
    private const string BgmReferenceValue = "VideoLiveBgmReference";
    /// <summary>
    /// Holds a JSON-serialized BgmFavorite written by SaveBgmFavorite; LoadBgmSettings only checks
    /// whether it exists in order to set HasBgmFavorite.
    /// </summary>
    private const string BgmFavoriteValue = "VideoLiveBgmFavorite";
    /// <summary>
    /// Written by PersistMediaFilePath and deleted by ResetLiveAudioSelection (on every
    /// construction) and by RestoreAudioDefaults.
    /// </summary>
    private const string MediaFileValue = "VideoLiveMediaFile";
    private const string IndustryKeyValue = "VideoLiveIndustryKey";
    /// <summary>
    /// Product keys are written without a voice suffix; RestorePersistedAudioSelection strips a
    /// trailing ":female" or ":male" when it finds one.
    /// </summary>
    private const string ProductKeyValue = "VideoLiveProductKey";
    private const string VoiceGenderValue = "VideoLiveVoiceGender";
    /// <summary>
    /// While true, OnMediaVolumeChanged and OnAutomaticBgmChanged return early and
    /// PersistBgmSettings writes nothing. Bulk loads can therefore assign several properties
    /// without pushing a half-updated state to playback or to the registry.
    /// </summary>
    private bool suppressBgmPersistence;
    /// <summary>
    /// Reference RMS for automatic ducking, kept in 0..1. Zero means not yet calibrated:
    /// BgmStatusText then reports "matching" instead of a dB correction, and CalibrateBgm resets it
    /// to zero.
    /// </summary>
    private float restoredBgmReference;
    private const string InputDeviceNumberValue = "VideoLiveInputDeviceNumber";
    /// <summary>
    /// Percent of unity gain; ToGain turns 25 into a linear gain of 0.25.
    /// </summary>
    private const double DefaultMediaVolume = 25d;
    private readonly AuthService authService;
    private readonly LiveAudioPackService liveAudioPackService;
    /// <summary>
    /// The most recently started catalog load or pack download. EnsureLiveAudioCatalogAsync hands
    /// it back to callers when no new load is needed, so they await the work already in flight.
    /// </summary>
    private Task liveAudioCatalogTask = Task.CompletedTask;
    /// <summary>
    /// Cancellation source of the download in flight. Each new download cancels and replaces it.
    /// Callbacks compare their own source against this field by reference, so results of a
    /// superseded download are dropped.
    /// </summary>
    private CancellationTokenSource? liveAudioDownloadCts;
    /// <summary>
    /// Login token the catalog was last loaded for; a repeat request made with the same token
    /// reuses liveAudioCatalogTask.
    /// </summary>
    private string? liveAudioLoginToken;
    /// <summary>
    /// productChanging and industryChanging are reentrancy guards: while set, the selection-changed
    /// handlers skip persisting and downloading, so lists can be rebuilt or state restored without
    /// triggering one download per assignment.
    /// </summary>
    private bool productChanging;
    private bool industryChanging;
    /// <summary>
    /// Preferred industry and product keys used to reselect items after the catalog loads. They are
    /// read from the registry at startup and updated by every PersistAudioSelection.
    /// </summary>
    private string? restoredIndustryKey;
    private string? restoredProductKey;
    private bool uyghurLanguage;
    /// <summary>
    /// Capture and playback engine used while running; the constructor subscribes to its log, stop,
    /// level, cable and overflow events.
    /// </summary>
    private readonly VirtualCableBridge playbackService = new();
    /// <summary>
    /// Set to playbackService just before capture starts, so stop paths can reach the running
    /// engine through it.
    /// </summary>
    private IAudioMonitor? activeMonitor;
    /// <summary>
    /// Standalone peak meter that keeps the microphone bar moving while stopped. It is stopped
    /// before capture starts, because while running the input level comes from
    /// playbackService.InputLevel instead.
    /// </summary>
    private readonly AudioPeakMeter microphoneMonitor = new();
    /// <summary>
    /// Raises PresenceChanged, which HandlePresenceChanged forwards to the UI thread.
    /// </summary>
    private readonly MicrophonePresenceMonitor presenceMonitor = new(2000d);
    private System.Timers.Timer? elapsedTimer;
    /// <summary>
    /// startedAt is local time for the uptime display. The three signal timestamps that follow are
    /// UTC and are read by UpdateAudioDiagnostic for its 2-second and 5-second windows.
    /// </summary>
    private DateTime startedAt;
    private DateTime lastInputSignalAt;
    private DateTime lastOutputSignalAt;
    /// <summary>
    /// DateTime.MinValue is used as the value meaning that no clipping has been seen.
    /// </summary>
    private DateTime lastClipAt;
    /// <summary>
    /// Raw cable state string from CableStateChanged. It is written on the calling thread before
    /// dispatch and compared against StringTable values in RefreshReadiness and
    /// UpdateAudioDiagnostic.
    /// </summary>
    private string lastCableState = StringTable.CableStateIdle();
    /// <summary>
    /// Latest unsmoothed levels waiting for the UI thread; QueueLevel writes them and the
    /// dispatched update reads them.
    /// </summary>
    private float pendingMicLevel;
    private float pendingOutputLevel;
    /// <summary>
    /// Set to 1 while a UI update for that meter is scheduled; Interlocked.Exchange lets only the
    /// first caller schedule one.
    /// </summary>
    private int _micDispatchQueued;
    private int _outputDispatchQueued;
    private bool isDisposed;
    /// <summary>
    /// Blocks PersistSelectedInputDevice until RestoreInputDeviceSelection has run. Otherwise the
    /// selection made by the constructor's RefreshInputDevices would overwrite the stored device
    /// index before it is read.
    /// </summary>
    private bool inputDeviceSelectionLoaded;

    /// <summary>
    /// Identifier passed to every usage, lease, session and engine-provider call made for this
    /// console.
    /// </summary>
    private static string AudioRunId => StringTable.VideoLiveAudioProductId();

    public string VideoLiveFlowDirection => uyghurLanguage ? FlowDirection.LeftToRight.ToString() : FlowDirection.RightToLeft.ToString();
    public int WorkspaceColumn => uyghurLanguage ? 2 : 0;
    public int MonitorColumn => uyghurLanguage ? 0 : 2;
    public GridLength FirstPageColumnWidth => uyghurLanguage ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
    public GridLength ThirdPageColumnWidth => uyghurLanguage ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
    public TextFormattingMode VideoLiveTextFormattingMode => uyghurLanguage ? TextFormattingMode.Ideal : TextFormattingMode.Display;
    public TextHintingMode VideoLiveTextHintingMode => uyghurLanguage ? TextHintingMode.Animated : TextHintingMode.Fixed;
    public TextRenderingMode VideoLiveTextRenderingMode => uyghurLanguage ? TextRenderingMode.Auto : TextRenderingMode.ClearType;
    public int VideoLiveTitleColumn => uyghurLanguage ? 2 : 0;
    public int VideoLiveControlsColumn => uyghurLanguage ? 0 : 2;
    public HorizontalAlignment VideoLiveTitleAlignment => uyghurLanguage ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public HorizontalAlignment VideoLiveControlsAlignment => uyghurLanguage ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    public TextAlignment VideoLiveTitleTextAlignment => TextAlignment.Left;
    public FontFamily VideoLiveFontFamily => uyghurLanguage ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
    public FontFamily VideoLiveBoldFontFamily => uyghurLanguage ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;
    public FontWeight VideoLiveLabelFontWeight => uyghurLanguage ? FontWeights.Normal : FontWeights.SemiBold;
    /// <summary>
    /// The display-text properties from here on each return one of two fixed strings through L;
    /// they change only when ApplyLanguage raises a change for every property.
    /// </summary>
    public string InputDeviceLabel => L("输入设备", "كىرگۈزۈش ئۈسكۈنىسى");
    public string RefreshInputDeviceText => L("刷新", "يېڭىلا");
    public string RefreshInputDeviceTooltip => L("刷新输入设备", "كىرگۈزۈش ئۈسكۈنىسىنى يېڭىلا");
    public string OpenCompanionTooltip => L("打开掌机控制", "قولقاپ كونترول ئېچىش");
    public string LiveBackendText => L("后台视屏号导播", "تەشۋىقات سىنى ياردەمچى دەسمەلەش");
    public string RunningPrefix => L("运行中", "مېڭىۋاتىدۇ");
    public string PageTitle => L("视屏号商品导播", "تەشۋىقات سىنى تاۋار دەسمەلەش");
    public string FeatureOne => L("自动压低背景", "پوششە ئاۋازنى تۆۋەنلەت");
    public string FeatureTwo => L("交给直播应用", "جانلانتۇرۇش پروگراممىسىغا تاپشۇر");
    public string FeatureThree => L("自动播放循环", "ئۈزلۈكسىز قايتا چال");
    public string MicLevelLabel => L("麦克风输入", "مىكروفون كىرگۈزۈش");
    public string OutputLevelLabel => L("真实音频输出", "راستىنلا ئاۋاز چىقىرىش");
    public string MicDynamicsLabel => L("麦克风波动", "مىكروفون تەۋرىنىشى");
    public string AlgorithmDynamicsLabel => L("算法波动", "ئارىفمېتىك تەۋرىنىشى");
    /// <summary>
    /// While stopped, a smoothed MicLevel of at least 0.01 counts as a ready signal; while running,
    /// the note always reads as capturing.
    /// </summary>
    public string MicSignalNote => !IsRunning ? (MicLevel >= 0.01 ? L("准备就绪", "تەييار") : L("等待音频流", "ئاۋاز ئېقىمى كۈتۈلۈۋاتىدۇ")) : L("正在采集并分析", "توپلاپ تەھلىل قىلىۋاتىدۇ");
    public string OutputModeLabel => L("输出模式", "چىقىرىش ھالىتى");
    public string StereoSamePhaseLabel => L("左右输出", "سول-ئوڭ چىقىرىش");
    public string LeftOnlyLabel => L("只输出左", "پەقەت سولنىلا چىقىرىش");
    public string RightOnlyLabel => L("只输出右", "پەقەت ئوڭنىلا چىقىرىش");
    public string InvertedReferenceLabel => L("差分输出", "پەرقلىك چىقىرىش");
    /// <summary>
    /// Any mode other than the first three falls through to the inverted-reference label, and
    /// OutputModeDetail below does the same.
    /// </summary>
    public string OutputModeDescription => SelectedOutputMode switch
    {
        Level.SamePhase => StereoSamePhaseLabel,
        Level.LeftOnly => LeftOnlyLabel,
        Level.RightOnly => RightOnlyLabel,
        _ => InvertedReferenceLabel
    };
    public string OutputModeDetail => SelectedOutputMode switch
    {
        Level.SamePhase => L("左右声道对齐，适合单声道设备读取", "سول-ئوڭ كانالنى تەڭشەيدۇ، بىر كانال ئۈسكۈنىگە ماس"),
        Level.LeftOnly => L("右声道静音，用于单声道输入校验", "ئوڭ كانال جىم، بىر كانال كىرگۈزۈش تەكشۈرۈشى ئۈچۈن"),
        Level.RightOnly => L("左声道静音，用于单声道输入校验", "سول كانال جىم، بىر كانال كىرگۈزۈش تەكشۈرۈشى ئۈچۈن"),
        _ => L("右声道取当前输出的反相", "ئوڭ كانالدا نۆۋەتتىكى چىقىرىشنىڭ تەتۈر قىممىتى")
    };
    public string OutputSignalNote => L("当前输出为" + OutputModeDescription, "نۆۋەتتىكى چىقىرىش:" + OutputModeDescription);
    public string IndustryLabel => L("行业分类", "تارماق تۈرى");
    public string ProductTypeLabel => L("商品类型", "تاۋار تۈرى");
    public string VoiceGenderLabel => L("成品音色", "تەييار سادا تۆمۈرى");
    public string MaleVoiceLabel => L("男声", "ئەرشاببا سادا");
    public string FemaleVoiceLabel => L("女声", "ئاشاببا سادا");
    public string LiveAudioDownloadText => L("下载音频", "ئاۋاز چۈشۈر");
    public string LiveAudioSubtitle => L("选择行业、商品与成品音色，程序会直接加载可直播的真实音频。", "تارماق تۈر، تاۋار ۋە تەييار سادا تۆمۈرىنى تاللاڭ، پروگرامما بىۋاسىتە قويۇپ بېرىش ئۈچۈن راست ئاۋازنى يۈكلەيدۇ.");
    public string LiveAudioVolumeLabel => L("播出控制", "قويۇپ بېرىش باشقۇرۇش");
    public string SelectLocalAudioText => L("本地备用音频", "يەرلىك زاپاس ئاۋاز");
    public string RefreshCatalogText => L("刷新商品列表", "تاۋار تىزىمىنى يېڭىلا");
    public string AudioCatalogHint => IsCatalogPreview ? L("当前为内置预览商品库，下载器仍需配置为替换版本。", "نۆۋەتتىكى تور بەت ئىچىدە قاچىلانغان تاۋار كۇتۇپخانىسى، چۈشۈرگۈچ تېخى تەڭشەپ باشقا نەشرىگە ئالماشتۇرۇلۇشى كېرەك.") : L("行业、商品与成品音色使用后台映射远程加载。", "تارماق تۈر، تاۋار ۋە تەييار سادا تۆمۈرى ئارقا سەھىپە خەرىتىلىشى بويىچە يىراقتىن يۈكلىنىدۇ.");
    public string AutomaticBgmText => L("自动匹配背景音乐", "پوششە مۇزىكىسىنى ئۆزلۈكىدىن ماسلا");
    public string SaveBgmText => L("保存常用音量", "دائىم ئىشلىتىلىدىغان ئاۋاز كۈچىنى ساقلا");
    public string RestoreBgmText => L("恢复常用音量", "دائىملىق ئاۋاز كۈچىنى قايتۇر");
    public string CalibrateBgmText => L("律动参考校准", "قوشاق تەۋرەنچەكلىك پارامېتىر");
    public string BgmDownText => L("降低20%", "20% تۆۋەنلەت");
    public string BgmUpText => L("增加20%", "20% ئاشۇر");
    public string BgmMeterText => L("背景音乐", "پوششە مۇزىكىسى");
    public string VoiceMeterText => L("真实人声", "راستىنلا ئىنسان ئاۋازى");
    /// <summary>
    /// While running with automatic matching on, a positive reference shows the correction with one
    /// decimal, e.g. 6.24 becomes "6.2 dB"; a zero reference shows "matching". With automatic
    /// matching off it shows the original-volume text. While stopped it shows the empty frequency
    /// placeholder.
    /// </summary>
    public string BgmStatusText => IsRunning
        ? AutomaticBgm
            ? restoredBgmReference > 0f
                ? L("已压低背景音乐 " + BgmCorrectionDb.ToString("0.0", CultureInfo.InvariantCulture) + " dB", "پوششە مۇزىكىسى تۆۋەنلىتىلدى " + BgmCorrectionDb.ToString("0.0", CultureInfo.InvariantCulture) + " dB")
                : L("正在自动匹配背景音乐", "پوششە مۇزىكىسىنى ئۆزلۈكىدىن ماسلاۋاتىدۇ")
            : L("背景音乐保持原音量", "پوششە مۇزىكىسى ئەسلىدىكى ئاۋاز كۈچىدە تۇرۇۋاتىدۇ")
        : L("频率：—", "جىلى تىزلىقى: —");
    public string MediaLoopText => L("音频完成后自动从头重复", "ئاۋاز تاماملانغاندىن كېيىن باشتىن قايتا ئوينايدۇ");
    public string RunningIndicatorText => !IsRunning ? L("已停止", "توختىتىلدى") : L("运行中", "مېڭىۋاتىدۇ");
    public string WorkbenchTitle => L("直播导播台", "جانلانتۇرۇش باشقۇرۇش سۇپىسى");
    public string PageDescription => L("统一选择行业、商品、真实音频与直播输出。", "تارماق تۈر، تاۋار، راست ئاۋاز ۋە جانلانتۇرۇش چىقىرىشىنى بىرلا تاللاڭ.");
    public string RunStateTitle => L("运行状态", "ئىجرا ھالىتى");
    public string DeviceCheckTitle => L("设备与通道", "ئۈسكۈنە ۋە قانال");
    public string BroadcastTitle => L("商品音频输出", "تاۋار ئاۋازى چىقىرىش");
    public string MicCheckText => !IsMicrophoneReady ? L("未检测到麦克风输入", "مىكروفون كىرگۈزۈشى بايقالمىدى") : L("麦克风已就绪", "مىكروفون تەييار");
    public string CableCheckText => !IsCableReady ? L("未检测到声卡输出设备", "ئاۋاز كارتىسى چىقىرىش ئۈسكۈنىسى بايقالمىدى") : L("声卡输出设备已就绪", "ئاۋاز كارتىسى چىقىرىش ئۈسكۈنىسى تەييار");
    public string CableCheckIcon => !IsCableReady ? "⚠" : "✓";
    /// <summary>
    /// Checks in order: access, then both the cable and the microphone ready, then whether already
    /// running; the first failing check chooses the text.
    /// </summary>
    public string ReadinessText => HasAccess ? IsCableReady && IsMicrophoneReady ? !IsRunning ? L("可启动直播导播", "جانلانتۇرۇش باشقۇرۇشنى باشلاش مۇمكىن") : L("正在导播直播", "جانلانتۇرۇش باشقۇرۇۋاتىدۇ") : L("请完成设备和音频准备", "ئۈسكۈنە ۋە ئاۋاز تەييارلىقىنى تاماملاڭ") : L("完善会员后启动直播导播", "جانلانتۇرۇش باشقۇرۇشنى باشلاش ئۈچۈن ئەزالىقنى تولۇقلاڭ");
    public string RouteTitle => L("直播输出通道", "جانلانتۇرۇش چىقىرىش قانىلى");
    public string MediaDescription => L("已选择本地备用音频文件", "يەرلىك زاپاس ئاۋاز ھۆججىتى تاللاندى");
    public string RefreshLiveAudioCatalogText => L("刷新商品列表", "تاۋار تىزىمىنى يېڭىلا");
    public string RetryLiveAudioDownloadText => L("重新下载", "قايتا چۈشۈر");
    /// <summary>
    /// A retry, like any other change of audio selection, is allowed only while nothing is running
    /// or starting.
    /// </summary>
    public bool CanRetryLiveAudioDownload => !IsRunning && !IsLoading;
    public string MediaStateText => !IsLiveAudioReady ? IsLiveAudioDownloading ? L("實时音频下载中", "تولۇقلىما ئاۋاز چۈشۈرۈۋاتىدۇ") : L("未选择实时音频", "تولۇقلىما ئاۋاز تاللانمىدى") : L("实时音频已就绪", "تولۇقلىما ئاۋاز تەييار");
    public string TipsTitle => L("视屏号商品直播导播台指引", "تەشۋىقات سىنى تاۋار جانلانتۇرۇش دەسمەلەش سۇپىسى كۆرسەتمىسى");
    public string TipOnePrefix => L("请选择直播输出使用的扬声器或声卡。", "جانلانتۇرۇش چىقىرىشى ئىشلىتىدىغان زاۋۇت ياكى ئاۋاز كارتىسىنى تاللاڭ.");
    public string TipTwoText => L("手机支架或第三方直播软件继续采集程序默认扬声器，不要单独在设备监听中关闭软件静音。", "تېلېفون تاغاق ياكى ئۈچىنچى تەرەپ جانلانتۇرۇش يۇمشاقلىقى پروگراممىنىڭ سۈكۈت قىلىش زاۋۇتىنى دائىم يىغىۋېرىدۇ، ئۈسكۈنە نازارەتتە يۇمشاقلىقنىڭ جىمىتىنى ئۆچۈرۈۋەتمەڭ.");
    public string ClearLogsText => L("清空日志", "خاتىرىنى تازىلا");
    public string LogsTitle => L("运行日志", "ئىجرا خاتىرىسى");
    public string GateTitle => L("视屏号商品直播导播台", "تەشۋىقات سىنى تاۋار جانلانتۇرۇش دەسمەلەش سۇپىسى");
    public string GateSubtitle => L("该模块需要系统试用或会员授权。数据真实性由服务器验真。", "بۇ قىسىم سىناق ياكى ئەزالىق سالاھىيىتى تەلەپ قىلىنىدۇ. سانلىق مەلۇمات راستچىللىقى مۇلازىمېتىردا تەكشۈرىلىدۇ.");
    public string GateActionText => L("进入游戏娱乐开通全部功能", "تولۇق ئىقتىدارنى ئېچىش ئۈچۈن ئويۇن-تاماشا سەھىپىسىگە كىرىڭ");
    public bool CanChangeAudioSelection => !IsRunning && !IsLoading;
    public string AudioModelStatus => L("启动后将根据媒体节奏调整背景音量", "باشلىتىلغاندىن كېيىن پوششە ئاۋاز كۈچىنى MP3 قوشاق تۈۋرۈكىگە قاراپ مۇقىملاشتۇرىدۇ");

    /// <summary>
    /// Adapters for radio buttons. Setting false does nothing, so only the button being checked
    /// writes SelectedVoice.
    /// </summary>
    public bool IsMaleVoice { get => SelectedVoice == Services.LiveAudioPack.MaleVoice; set { if (value) SelectedVoice = Services.LiveAudioPack.MaleVoice; } }
    public bool IsFemaleVoice { get => SelectedVoice == Services.LiveAudioPack.FemaleVoice; set { if (value) SelectedVoice = Services.LiveAudioPack.FemaleVoice; } }

    /// <summary>
    /// True for the whole of a ToggleAudioAsync start or stop; it rejects re-entry and disables
    /// selection changes and retries.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioSelection))]
    [NotifyPropertyChangedFor(nameof(CanRetryLiveAudioDownload))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioModelStatus))]
    private bool audioModelActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AudioModelStatus))]
    private string audioModelName = "";
    /// <summary>
    /// Every change is pushed to AudioEngineProvider through OnIsRunningChanged, and the many
    /// dependent texts and visuals are notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicScale))]
    [NotifyPropertyChangedFor(nameof(MicGlow))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    [NotifyPropertyChangedFor(nameof(RunningIndicatorText))]
    [NotifyPropertyChangedFor(nameof(MicSignalNote))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    [NotifyPropertyChangedFor(nameof(AudioModelStatus))]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(CanChangeAudioSelection))]
    [NotifyPropertyChangedFor(nameof(CanRetryLiveAudioDownload))]
    private bool isRunning;

    [ObservableProperty]
    private string uptime = "";

    /// <summary>
    /// The Chinese initial value is replaced through L in the constructor, as is the frequency text
    /// below.
    /// </summary>
    [ObservableProperty]
    private string statusText = "未启动";

    [ObservableProperty]
    private bool showTips = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicLevelText))]
    [NotifyPropertyChangedFor(nameof(MicScale))]
    [NotifyPropertyChangedFor(nameof(MicGlow))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    [NotifyPropertyChangedFor(nameof(MicSignalNote))]
    private double micLevel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputLevelText))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    private double outputLevel;

    [ObservableProperty]
    private string frequencyText = "频率：—";

    [ObservableProperty]
    private string audioDiagnosticText = StringTable.VideoLiveDiagNotRunning();

    [ObservableProperty]
    private string cableStatusText = StringTable.VideoLiveCableOutputUnchecked();

    [ObservableProperty]
    private string bufferStatusText = "算法失败切换：0 次";
    /// <summary>
    /// Media volume in percent, kept in 0..200 by AdjustVolume, LoadBgmSettings and
    /// RestoreBgmFavorite.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaVolumeText))]
    private double mediaVolume = DefaultMediaVolume;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    private bool automaticBgm = true;
    /// <summary>
    /// Correction in dB copied from playbackService.BgmStatus by RefreshBgmStatus while running,
    /// and zero otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    private float bgmCorrectionDb;
    /// <summary>
    /// BgmLevel and VoiceLevel are linear RMS values, formatted by FormatDecibels and MeterLevel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BgmLevelText))]
    [NotifyPropertyChangedFor(nameof(BgmMeterValue))]
    private double bgmLevel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VoiceLevelText))]
    [NotifyPropertyChangedFor(nameof(VoiceMeterValue))]
    private double voiceLevel;
    [ObservableProperty]
    private bool hasBgmFavorite;
    /// <summary>
    /// Either the first file of a downloaded pack or a chosen local file; an empty string means no
    /// media is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaFileName))]
    [NotifyPropertyChangedFor(nameof(LiveAudioDurationText))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private string mediaFilePath = "";
    /// <summary>
    /// Holds one of the two LiveAudioPack voice constants; a change persists the selection and
    /// starts a new download unless industryChanging is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMaleVoice))]
    [NotifyPropertyChangedFor(nameof(IsFemaleVoice))]
    [NotifyPropertyChangedFor(nameof(MediaFileName))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private string selectedVoice = Services.LiveAudioPack.MaleVoice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    private string liveAudioStatusText = "请选择实时音频文件";
    public ObservableCollection<VideohaoAudioIndustry> Industries { get; } = [];
    public ObservableCollection<VideohaoAudioProduct> Products { get; } = [];

    /// <summary>
    /// Each change rebuilds Products from the chosen industry through OnSelectedIndustryChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaFileName))]
    [NotifyPropertyChangedFor(nameof(LiveAudioDurationText))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private VideohaoAudioIndustry? selectedIndustry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaFileName))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    [NotifyPropertyChangedFor(nameof(CanRetryLiveAudioDownload))]
    private VideohaoAudioProduct? selectedProduct;

    /// <summary>
    /// True once a pack has downloaded or an existing local file has been chosen; it is cleared at
    /// the start of every download.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaFileName))]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(BgmStatusText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    [NotifyPropertyChangedFor(nameof(MicCheckText))]
    private bool isLiveAudioReady;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    [NotifyPropertyChangedFor(nameof(CanRetryLiveAudioDownload))]
    private bool isLiveAudioDownloading;

    [ObservableProperty]
    private double liveAudioProgress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaStateText))]
    [NotifyPropertyChangedFor(nameof(CanRetryLiveAudioDownload))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private bool hasLiveAudioDownloadError;

    /// <summary>
    /// Mirrors the catalog result's IsPreview flag and switches AudioCatalogHint and the status
    /// shown when nothing is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MediaDescription))]
    [NotifyPropertyChangedFor(nameof(AudioCatalogHint))]
    private bool isCatalogPreview;

    /// <summary>
    /// Non-null only after a successful download. It is cleared whenever a local file is chosen or
    /// cleared, or a new download begins; MediaFileName and LiveAudioDurationText rely on it.
    /// </summary>
    private LiveAudioPackHandle? audioPackHandle;
    private VideohaoAudioProduct? activeAudioProduct;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedInputDeviceText))]
    private AudioInputDeviceOption? selectedInputDevice;

    /// <summary>
    /// Forwarded to playbackService.SetOutputMode by OnSelectedOutputModeChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStereoSamePhase))]
    [NotifyPropertyChangedFor(nameof(IsLeftOnly))]
    [NotifyPropertyChangedFor(nameof(IsRightOnly))]
    [NotifyPropertyChangedFor(nameof(IsInvertedReference))]
    [NotifyPropertyChangedFor(nameof(OutputModeDescription))]
    [NotifyPropertyChangedFor(nameof(OutputModeDetail))]
    [NotifyPropertyChangedFor(nameof(OutputSignalNote))]
    private Level selectedOutputMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicCheckText))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private bool isMicrophoneReady;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CableCheckText))]
    [NotifyPropertyChangedFor(nameof(CableCheckIcon))]
    [NotifyPropertyChangedFor(nameof(ReadinessText))]
    private bool isCableReady;

    /// <summary>
    /// With a downloaded pack, shows the product name and the voice label, e.g. "Name · 女声".
    /// Otherwise it shows the local file name, or the "no audio" text when the path is blank.
    /// </summary>
    public string? MediaFileName => audioPackHandle is not null && SelectedProduct is not null
        ? SelectedProduct.Name + " · " + (SelectedVoice == Services.LiveAudioPack.FemaleVoice ? FemaleVoiceLabel : MaleVoiceLabel)
        : string.IsNullOrWhiteSpace(MediaFilePath) ? L("未选择音频", "ئاۋاز تاللانمىدى") : Path.GetFileName(MediaFilePath);
    /// <summary>
    /// Shown only for a handle with a positive duration, as DurationSeconds divided by 60. Without
    /// such a handle it shows a dash when a local file is ready, and is empty otherwise.
    /// </summary>
    public string LiveAudioDurationText => audioPackHandle is not { DurationSeconds: > 0 } handle
        ? IsLiveAudioReady ? L("时长 —", "ۋاقتى —") : ""
        : L($"{handle.DurationSeconds / 60}分", $"{handle.DurationSeconds / 60}مىن");
    /// <summary>
    /// Shows the volume with its gain in dB, e.g. 25% becomes gain 0.25, and 20·log10(0.25) gives
    /// "25.0% · -12.0 dB". A gain of zero shows the mute text.
    /// </summary>
    public string MediaVolumeText => MediaGain() > 0f ? $"{MediaVolume:0.0}% · {20 * Math.Log10(MediaGain()):0.0} dB" : "静音";
    public string? SelectedInputDeviceText => SelectedInputDevice?.DisplayName ?? L("未检测到输入设备", "كىرگۈزۈش ئۈسكۈنىسى بايقالمىدى");
    public string EstimatedDelayText => L("预估延迟：<30 ms", "مۆلچەرلەنگەن كېچىكىش: <30 ms");
    public string RestoreAudioDefaultsText => L("恢复", "قايتۇر");

    /// <summary>
    /// A selected device with a non-negative index wins. The placeholder entry (index -1) or no
    /// selection falls back to the index AudioDeviceHelper finds, and null is returned only when
    /// that is negative too.
    /// </summary>
    private int? SelectedInputDeviceNumber => SelectedInputDevice is { Index: >= 0 } device
        ? device.Index
        : AudioDeviceHelper.FindWaveInDeviceIndex() is var index and >= 0 ? index : null;

    public string BgmLevelText => FormatDecibels(BgmLevel);
    public string VoiceLevelText => FormatDecibels(VoiceLevel);
    public double BgmMeterValue => MeterLevel(BgmLevel);
    public double VoiceMeterValue => MeterLevel(VoiceLevel);

    /// <summary>
    /// Maps -60..0 dB onto 0..1. For example, RMS 0.1 is -20 dB, giving (−20+60)/60 ≈ 0.667; RMS
    /// 0.001 or less gives 0.
    /// </summary>
    private static double MeterLevel(double rms) => rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 60) / 60, 0, 1);

    public ObservableCollection<LogEntry> Logs { get; } = [];
    public ObservableCollection<AudioInputDeviceOption> InputDevices { get; } = [];

    public User User => authService.CurrentUser;
    /// <summary>
    /// Access needs an active trial or an active SVIP; a null user has no access.
    /// </summary>
    public bool HasAccess => User is { } user && (user.IsTrialActive || user.IsSvipActive);
    public bool IsGated => !HasAccess;
    public bool IsAdmin => false;
    public string SvipExpire => !(User?.IsTrialActive ?? false)
        ? StringTable.SvipLabelPrefix() + User?.SvipExpireDisplay
        : L(StringTable.VipFreeTrialActive(), StringTable.VipFreeTrialActiveUg());
    /// <summary>
    /// For a trial the trial expiry is used, falling back to VipExpireTime when blank; otherwise
    /// the SVIP expiry is used. Replacing the space with 'T' turns a space-separated date and time
    /// into ISO form before parsing. Text that cannot be parsed yields the plain status text with
    /// no date.
    /// </summary>
    public string HeaderExpiryText
    {
        get
        {
            var trial = User?.IsTrialActive ?? false;
            var expiry = trial
                ? string.IsNullOrWhiteSpace(User?.TrialExpireTime) ? User?.VipExpireTime : User.TrialExpireTime
                : User?.SvipExpireTime;
            if (!DateTime.TryParse(expiry?.Replace(' ', 'T'), out var date))
                return L(trial ? StringTable.VipTrialActive() : StringTable.SvipNotActivated(), trial ? StringTable.VipTrialActiveUg() : StringTable.SvipNotActivatedUg());
            var dateText = date.ToString(StringTable.VipExpiryDateFormat());
            return trial
                ? L(StringTable.VipTrialUntilPrefix() + dateText, StringTable.VipTrialUntilPrefixUg() + dateText)
                : L(StringTable.SvipUntilPrefix() + dateText, StringTable.SvipUntilPrefixUg() + dateText);
        }
    }
    public int SvipDaysLeft => User?.SvipDaysLeft ?? 0;
    /// <summary>
    /// Warns only for one to seven remaining days; zero or fewer days never warns.
    /// </summary>
    public bool SvipWarnSoon => SvipDaysLeft > 0 && SvipDaysLeft <= 7;

    /// <summary>
    /// Construction order matters. Old values are removed first. BGM settings load before the
    /// selection is restored. ResetLiveAudioSelection clears the media path on every start.
    /// InputDevices is filled before RestoreInputDeviceSelection searches it. Level handlers are
    /// hooked before the meters start, so their first readings reach the UI.
    /// </summary>
    public VideoLiveViewModel(AuthService auth, ApiService api, bool isUyghur = false)
    {
        authService = auth;
        liveAudioPackService = new LiveAudioPackService(api);
        uyghurLanguage = isUyghur;
        StatusText = L("未启动", "ئىشلەتمىگەن");
        FrequencyText = L("频率：—", "جىلى تىزلىقى: —");
        playbackService.LogOutput += Log;
        playbackService.Stopped += HandlePlaybackStopped;

        RemoveLegacySettings();
        LoadBgmSettings();
        RestorePersistedAudioSelection();
        ResetLiveAudioSelection();
        RefreshInputDevices();
        RestoreInputDeviceSelection();

        // One delegate is shared by playbackService.InputLevel and microphoneMonitor.PeakLevel, so
        // whichever source is active feeds the same microphone meter.
        Action<float> micLevelHandler = HandleMicrophoneLevel;
        playbackService.PeakLevel += HandleOutputLevel;
        playbackService.InputLevel += micLevelHandler;
        playbackService.CableStateChanged += SetCableStatus;
        playbackService.BufferOverflowRecovered += UpdateBufferStatus;
        microphoneMonitor.PeakLevel += micLevelHandler;
        presenceMonitor.PresenceChanged += HandlePresenceChanged;
        microphoneMonitor.Start(SelectedInputDeviceNumber);
        presenceMonitor.Start();
        // Initial readiness check with announce off, so nothing is logged at construction.
        RefreshAudioReadiness(presenceMonitor.IsMicrophonePresent, false);
        RefreshReadiness();
    }

    /// <summary>
    /// Call after the signed-in user or membership changes, so every binding derived from User
    /// re-reads its value. The last notification uses a property name supplied by StringTable.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(nameof(User));
        OnPropertyChanged(nameof(HasAccess));
        OnPropertyChanged(nameof(IsGated));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(SvipExpire));
        OnPropertyChanged(nameof(HeaderExpiryText));
        OnPropertyChanged(nameof(SvipDaysLeft));
        OnPropertyChanged(nameof(SvipWarnSoon));
        OnPropertyChanged(StringTable.VideoLiveReadinessTextProperty());
    }

    /// <summary>
    /// Toggles between stop and start. Starting checks, in order, the server session, access, the
    /// audio lease, the output device (offering the installer) and the microphone; any failure
    /// returns with a status message. Capture then starts on the thread pool with a 10-second
    /// limit. All exceptions land in the catch block, which restores the standalone meter.
    /// </summary>
    [RelayCommand]
    private async Task ToggleAudioAsync()
    {
        if (IsLoading) return;

        IsLoading = true;
        try
        {
            if (IsRunning)
            {
                StatusText = L(StringTable.VideoLiveStopping(), StringTable.VideoLiveStoppingUg());
                // Stopping runs on the thread pool; StopActiveMonitor also restarts the standalone
                // microphone meter.
                await Task.Run(StopActiveMonitor);
                IsRunning = false;
                RefreshReadiness();
                // Not awaited, as with the other usage calls in this class.
                authService.StopUsageAsync(AudioRunId);
                ShowTips = true;
                StatusText = L("已停止", "توختىتىلدى");
                FrequencyText = L("频率：—", "جىلى تىزلىقى: —");
                StopElapsedTimer();
                return;
            }

            StatusText = L("正在核验账号状态并启动直播导播", "ھېسابنىڭ ھالىتى تەكشۈرۈلۈۋاتىدۇ ۋە جانلانتۇرۇش باشقۇرۇشى باشلىنىۋاتىدۇ");
            var (sessionOk, sessionMessage, sessionErrorCode) = await authService.RequireActiveSessionAsync(AudioRunId);
            if (!sessionOk)
            {
                StatusText = sessionMessage;
                Log(StringTable.AudioStartRestrictedLogPrefix() + sessionMessage);
                AlertDialog.Show(L("启动失败", "قوزغىتىش مەغلۇبىيەتلىك"), StatusText, AlertDialog.AlertKind.Warning);
                // A kicked or revoked session also logs the user out after the alert.
                if (sessionErrorCode is "SESSION_KICKED" || sessionErrorCode == StringTable.AccountSessionRevokedCode()) authService.Logout();
                return;
            }
            if (!HasAccess)
            {
                StatusText = L("开通会员或免费试用后可使用直播导播台", "ئەزالىقنى ئېچىش ياكى ھەقسىز سىناقتىن ئۆتكەندىن كېيىن جانلانتۇرۇش باشقۇرۇش سۇپىسىنى ئىشلىتەلەيسىز");
                Log(StringTable.AudioStartRestrictedLogPrefix() + StatusText);
                AlertDialog.Show(GateTitle, StatusText, AlertDialog.AlertKind.Warning);
                return;
            }
            var (leaseOk, leaseMessage) = await authService.EnsureAudioLeaseAsync(AudioRunId, false);
            if (!leaseOk)
            {
                StatusText = leaseMessage;
                Log(StringTable.AudioStartRestrictedLogPrefix() + StatusText);
                AlertDialog.Show(L("启动失败", "قوزغىتىش مەغلۇبىيەتلىك"), StatusText, AlertDialog.AlertKind.Warning);
                return;
            }
            if (!AudioDeviceHelper.RenderDeviceExists(StringTable.VideoLiveCableDeviceName()))
            {
                StatusText = L("请先按步骤安装声卡设备", "ئاۋال باسقۇچ بويىچە ئاۋاز كارتىسى ئۈسكۈنىسىنى ئورنىتىڭ");
                Log(StringTable.AudioDeviceCheckLogPrefix() + StatusText);
                // If the output device is missing, the installer is offered; when it reports
                // failure or is declined, the start is cancelled.
                if (!await DriverInstaller.EnsureCableInstalledAsync(StringTable.VideoLiveCableId(), "视屏号商品导播", "تەشۋىقات سىنى تاۋار دەسمەلەش", uyghurLanguage))
                {
                    StatusText = L(StringTable.VideoLiveCableMissingStartCancelled(), StringTable.VideoLiveCableMissingStartCancelledUg());
                    return;
                }
            }
            if (!IsSelectedMicrophonePresent())
            {
                StatusText = L(StringTable.AudioMicNotDetected(), StringTable.AudioMicNotDetectedUg());
                Log(StringTable.AudioDeviceCheckLogPrefix() + StatusText);
                return;
            }

            StatusText = L("正在申请音频硬件并加载媒体", "ئاۋاز قاتتىق دېتالى تەلەپ قىلىنىپ مېدىيا يۈكلىنىۋاتىدۇ");
            // Set before capture so a stop request can reach the engine even while it is still
            // starting.
            activeMonitor = playbackService;
            playbackService.SetBgmState(AutomaticBgm, restoredBgmReference);
            playbackService.ClearBgmTracks(null, 0f);
            var deviceIndex = SelectedInputDeviceNumber;
            // The device index is captured on the UI thread first. The standalone meter is stopped
            // before capture because, once running, input levels come from playbackService.
            var startTask = Task.Run(() =>
            {
                microphoneMonitor.Stop();
                playbackService.StartCapture(deviceIndex, false);
            });
            try
            {
                // On timeout the capture task keeps running. The continuation stops playback
                // whenever that task eventually finishes, and the rethrown TimeoutException goes
                // to the catch below.
                await startTask.WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                _ = startTask.ContinueWith(StopAfterLateStart, TaskScheduler.Default);
                throw new TimeoutException(StringTable.VideoLiveAudioDeviceStartTimeout());
            }
            IsRunning = true;
            RefreshReadiness();
            FrequencyText = L("频率：实时跟随 MP3（16-96 Hz）", "جىلى تىزلىقى: MP3 بىلەن ئەگىشىدۇ (16-96 Hz)");
            // Resetting the signal timestamps to now gives the diagnostic a 5-second window before
            // it can report missing signal; lastClipAt returns to "never".
            lastInputSignalAt = DateTime.UtcNow;
            lastOutputSignalAt = DateTime.UtcNow;
            lastClipAt = DateTime.MinValue;
            BufferStatusText = L("算法失败切换：0 次", "ئاررىتمىكا مەغلۇپ قىلىش ئۆزگەرتىش: 0 قېتىم");
            authService.StartUsageAsync(AudioRunId);
            ShowTips = false;
            StatusText = L(StringTable.VideoLiveRunning(), StringTable.VideoLiveRunningUg());
            startedAt = DateTime.Now;
            StartElapsedTimer();
            UpdateAudioDiagnostic();
        }
        catch (Exception ex)
        {
            // The start failed: the state is put back to stopped and the meter is restarted. A
            // failure while restoring is only logged.
            var failure = FriendlyError(ex);
            Log("启动失败：" + failure);
            IsRunning = false;
            ShowTips = true;
            StatusText = L("启动失败：", "قوزغىتىش مەغلۇبىيەتلىك: ") + failure;
            FrequencyText = L("频率：—", "جىلى تىزلىقى: —");
            try
            {
                microphoneMonitor.Start(SelectedInputDeviceNumber);
                RefreshAudioReadiness(presenceMonitor.IsMicrophonePresent, false);
                RefreshReadiness();
            }
            catch (Exception restoreEx) { Log("恢复测试状态失败：" + restoreEx.Message); }
        }
        finally
        {
            // Always cleared, including on the early returns above.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Chooses a local file as the media source in place of any downloaded pack. The file is handed
    /// to the engine at the current gain, and the path is persisted. An exception from path
    /// handling marks the audio as not ready and logs the reason.
    /// </summary>
    [RelayCommand]
    private void SelectLiveAudioFile()
    {
        if (!CanChangeAudioSelection) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L("选择备用音频文件", "زاپاس ئاۋاز ھۆججىتىنى تاللاڭ"),
            Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.ogg;*.opus",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() is not true) return;
        try
        {
            // Clearing the handle first makes MediaFileName show the file name instead of a
            // product name.
            audioPackHandle = null;
            activeAudioProduct = null;
            MediaFilePath = Path.GetFullPath(dialog.FileName);
            IsLiveAudioReady = File.Exists(MediaFilePath);
            IsLiveAudioDownloading = false;
            HasLiveAudioDownloadError = false;
            LiveAudioProgress = IsLiveAudioReady ? 100 : 0;
            LiveAudioStatusText = IsLiveAudioReady ? L("已载入备用音频文件，加载音频后启动视屏号商品导播", "زاپاس ئاۋاز ھۆججىتى يۈكلەندى، ئاۋاز يۈكلەنگەندىن كېيىن تەشۋىقات سىنى تاۋار جانلانتۇرۇش دەسمەلەش سۇپىسىنى قوزغاتقىلى بولىدۇ") : L("请选择备用音频、下载实时音频", "زاپاس ئاۋاز تاللاڭ، يەرلىك ئاۋازنى چۈشۈرۈڭ");
            PersistMediaFilePath();
            // A single-element array hands over the chosen file; null is passed when the file no
            // longer exists.
            playbackService.ClearBgmTracks(IsLiveAudioReady ? new[] { MediaFilePath } : null, MediaGain());
            RefreshReadiness();
        }
        catch (Exception ex)
        {
            IsLiveAudioReady = false;
            LiveAudioStatusText = L("备用音频文件无效：" + ex.Message, "زاپاس ئاۋاز ھۆججىتى ئىناۋەتسىز: " + ex.Message);
            Log("音频文件无效：" + LiveAudioStatusText);
        }
    }

    /// <summary>
    /// Removes any media source; ignored while running or starting.
    /// </summary>
    [RelayCommand]
    private void ClearLiveAudioFile()
    {
        if (!CanChangeAudioSelection) return;
        audioPackHandle = null;
        activeAudioProduct = null;
        MediaFilePath = "";
        IsLiveAudioReady = false;
        LiveAudioProgress = 0;
        LiveAudioStatusText = L("请选择实时音频文件", "تولۇقلىما ئاۋاز ھۆججىتىنى تاللاڭ");
        playbackService.ClearBgmTracks(null, MediaGain());
        PersistMediaFilePath();
        RefreshReadiness();
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the existing task is returned when the view model
    /// is disposed, when industries are already loaded, or when a catalog was loaded for the
    /// current non-blank token. Only otherwise does a new load start.
    /// </summary>
    public Task EnsureLiveAudioCatalogAsync()
    {
        if (isDisposed || Industries.Count > 0 || !string.IsNullOrWhiteSpace(liveAudioLoginToken) && liveAudioLoginToken == authService.LoginToken)
            return liveAudioCatalogTask;
        liveAudioCatalogTask = LoadLiveAudioCatalogAsync();
        return liveAudioCatalogTask;
    }

    /// <summary>
    /// Forces a reload: cancels any download, empties both lists and forgets the token, so
    /// LoadLiveAudioCatalogAsync repopulates from scratch. Ignored while running or starting.
    /// </summary>
    [RelayCommand]
    private async Task RefreshLiveAudioCatalogAsync()
    {
        if (IsRunning || IsLoading) return;
        liveAudioDownloadCts?.Cancel();
        Industries.Clear();
        Products.Clear();
        liveAudioLoginToken = null;
        await LoadLiveAudioCatalogAsync();
    }

    /// <summary>
    /// Loads the catalog for the current login token, then reselects the previous or persisted
    /// industry and product and starts one download for that selection. Errors appear in
    /// LiveAudioStatusText, and cancellation is silent.
    /// </summary>
    private async Task LoadLiveAudioCatalogAsync()
    {
        try
        {
            var token = authService.LoginToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                LiveAudioStatusText = L("请登录后加载行业与商品分类", "تارماق تۈر ۋە تاۋار تۈرلىرىنى يۈكلەش ئۈچۈن تىزىمغا كىرىڭ");
                return;
            }
            liveAudioLoginToken = token;
            LiveAudioStatusText = L("正在加载行业与商品分类", "تارماق تۈر ۋە تاۋار تۈر قائىدىسى يۈكلىنىۋاتىدۇ");
            var result = await liveAudioPackService.GetCatalogAsync(token, CancellationToken.None);
            // A result that arrives after disposal or after the login token changed is discarded.
            if (isDisposed || !string.Equals(token, authService.LoginToken, StringComparison.Ordinal)) return;
            if (!result.Success)
            {
                IsCatalogPreview = false;
                LiveAudioStatusText = result.Error ?? L("行业与商品分类不可用", "تارماق تۈر ۋە تاۋار تۈر قائىدىسى چىقىپ تۇرالمايدۇ");
                return;
            }
            // The current selection takes priority over keys restored from the registry.
            var preferredIndustry = SelectedIndustry?.Key ?? restoredIndustryKey;
            var preferredProduct = SelectedProduct?.Key ?? restoredProductKey;
            IsCatalogPreview = result.IsPreview;
            // The guard keeps the assignments below from each persisting and downloading.
            // OnSelectedIndustryChanged still repopulates Products, so the product search two
            // lines later sees the newly selected industry's products.
            industryChanging = true;
            try
            {
                SelectedIndustry = null;
                Products.Clear();
                Industries.Clear();
                foreach (var industry in result.Industries) Industries.Add(industry);
                SelectedIndustry = Industries.FirstOrDefault(x => x.Key == preferredIndustry);
                SelectedProduct = Products.FirstOrDefault(x => x.Key == preferredProduct);
            }
            finally { industryChanging = false; }
            // One download for the final selection. If nothing matched, DownloadCurrentPackAsync
            // only sets the status text and returns.
            liveAudioCatalogTask = DownloadCurrentPackAsync();
            if (Industries.Count == 0)
                LiveAudioStatusText = L("暂无可用行业与商品", "تارماق تۈر ۋە تاۋار تۈرلىرى يوق");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LiveAudioStatusText = L("实时音频分类刷新失败：" + ex.Message, "تولۇقلىما ئاۋاز تىزىملىكى يېڭىلاش مەغلۇبىيەتلىك: " + ex.Message);
            Log("音频文件无效：" + LiveAudioStatusText);
        }
    }

    /// <summary>
    /// Rebuilds Products for the given industry; a null industry leaves the list empty. The guard
    /// makes the null assignment to SelectedProduct skip persisting and downloading.
    /// </summary>
    private void RepopulateProducts(VideohaoAudioIndustry? industry)
    {
        productChanging = true;
        try
        {
            SelectedProduct = null;
            Products.Clear();
            if (industry is not null)
            {
                foreach (var product in industry.Products) Products.Add(product);
            }
        }
        finally
        {
            productChanging = false;
        }
    }

    [RelayCommand]
    private Task RetryLiveAudioDownloadAsync() => DownloadSelectedPackAsync();

    private Task DownloadSelectedPackAsync()
    {
        liveAudioCatalogTask = DownloadCurrentPackAsync();
        return liveAudioCatalogTask;
    }

    /// <summary>
    /// Reads the persisted industry, product and voice keys. For example, a stored product
    /// "k:female" becomes "k", with the female voice unless a voice value was stored separately.
    /// Any voice other than female maps to male. Setting the voice under industryChanging avoids a
    /// download during construction. Registry errors are ignored.
    /// </summary>
    private void RestorePersistedAudioSelection()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            restoredIndustryKey = key?.GetValue(IndustryKeyValue) as string;
            restoredProductKey = key?.GetValue(ProductKeyValue) as string;
            var storedVoice = key?.GetValue(VoiceGenderValue) as string;
            if (restoredProductKey?.EndsWith(":female", StringComparison.Ordinal) == true)
            {
                restoredProductKey = restoredProductKey[..^":female".Length];
                storedVoice ??= Services.LiveAudioPack.FemaleVoice;
            }
            else if (restoredProductKey?.EndsWith(":male", StringComparison.Ordinal) == true)
            {
                restoredProductKey = restoredProductKey[..^":male".Length];
                storedVoice ??= Services.LiveAudioPack.MaleVoice;
            }
            industryChanging = true;
            try { SelectedVoice = storedVoice == Services.LiveAudioPack.FemaleVoice ? Services.LiveAudioPack.FemaleVoice : Services.LiveAudioPack.MaleVoice; }
            finally { industryChanging = false; }
        }
        catch { }
    }

    /// <summary>
    /// Starts each session with no media selected and removes the stored media path.
    /// </summary>
    private void ResetLiveAudioSelection()
    {
        MediaFilePath = "";
        IsLiveAudioReady = false;
        LiveAudioProgress = 0;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            key?.DeleteValue(MediaFileValue, false);
        }
        catch { }
    }

    /// <summary>
    /// An empty or whitespace path deletes the stored value instead of writing it; registry errors
    /// are ignored.
    /// </summary>
    private void PersistMediaFilePath()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            if (key is null) return;
            if (string.IsNullOrWhiteSpace(MediaFilePath)) key.DeleteValue(MediaFileValue, false);
            else key.SetValue(MediaFileValue, MediaFilePath);
        }
        catch { }
    }

    /// <summary>
    /// Also refreshes the restored keys, so a later catalog reload prefers the latest choice. An
    /// empty key deletes its stored value.
    /// </summary>
    private void PersistAudioSelection()
    {
        restoredIndustryKey = SelectedIndustry?.Key;
        restoredProductKey = SelectedProduct?.Key;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            if (!string.IsNullOrEmpty(restoredIndustryKey)) key.SetValue(IndustryKeyValue, restoredIndustryKey);
            else key.DeleteValue(IndustryKeyValue, false);
            if (!string.IsNullOrEmpty(restoredProductKey)) key.SetValue(ProductKeyValue, restoredProductKey);
            else key.DeleteValue(ProductKeyValue, false);
            key.SetValue(VoiceGenderValue, SelectedVoice);
        }
        catch { }
    }

    /// <summary>
    /// Downloads the pack for the current industry, product and voice. The selection is captured
    /// first, any earlier download is cancelled and all ready state is cleared. The catalog is
    /// fetched again so the product is re-resolved with fresh authorization. The result is applied
    /// only if this download is still current.
    /// </summary>
    private async Task DownloadCurrentPackAsync()
    {
        var industry = SelectedIndustry;
        var product = SelectedProduct;
        var voice = SelectedVoice;
        liveAudioDownloadCts?.Cancel();
        liveAudioDownloadCts = null;
        IsLiveAudioDownloading = false;
        HasLiveAudioDownloadError = false;
        IsLiveAudioReady = false;
        audioPackHandle = null;
        activeAudioProduct = null;
        OnPropertyChanged(nameof(MediaFileName));
        LiveAudioProgress = 0;
        if (industry is null || product is null)
        {
            LiveAudioStatusText = IsCatalogPreview
                ? L("正在加载可下载数据包", "چۈشۈرگىلى بولىدىغان سانلىق مەلۇمات توپلىمى يۈكلىنىۋاتىدۇ")
                : L("请选择行业与商品分类", "تارماق تۈر ۋە تاۋار تۈرى قائىدىسىنى تاللاڭ");
            return;
        }
        // Early check against the already-loaded product; the pack is resolved again from the
        // fresh catalog below.
        if (product.GetVoicePack(voice) is null)
        {
            LiveAudioStatusText = L(product.Name + " · " + (voice == Services.LiveAudioPack.MaleVoice ? MaleVoiceLabel : FemaleVoiceLabel) + " 暂无可用音频", product.Name + " تېخى چىقىشقا بولىدىغان ئاۋاز يوق");
            return;
        }
        var cts = new CancellationTokenSource();
        liveAudioDownloadCts = cts;
        IsLiveAudioDownloading = true;
        try
        {
            var token = authService.LoginToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                LiveAudioStatusText = L("请先登录后再下载实时音频", "يەرلىك ئاۋاز چۈشۈرۈشتىن بۇرۇن تىزىمغا كىرىڭ");
                return;
            }
            LiveAudioStatusText = L("正在获取下载授权", "چۈشۈرۈش سالاھىيىتى ئېلىنىۋاتىدۇ");
            var catalog = await liveAudioPackService.GetCatalogAsync(token, cts.Token);
            if (!catalog.Success)
                throw new InvalidOperationException(catalog.Error ?? "无法刷新已授权的分类");
            // If the industry or product is missing from the fresh catalog, an exception is thrown
            // and reported as a load failure.
            var freshProduct = catalog.Industries.FirstOrDefault(x => x.Key == industry.Key)?.Products.FirstOrDefault(x => x.Key == product.Key)
                ?? throw new InvalidOperationException("所选商品分类已不可用");
            var pack = freshProduct.GetVoicePack(voice);
            if (pack is null)
            {
                LiveAudioStatusText = L("该音色暂时没有可用音频", "بۇ سادا تۆمۈرىنىڭ چىقىشقا بولىدىغان ئاۋازى تېخى يوق");
                return;
            }
            // Created on the UI thread, so callbacks are posted there. Values 0..72 are the
            // download and are shown rescaled (36 shows as 50%); 72 up to 100 is local
            // verification; 100 is ready. Callbacks from a superseded or cancelled download are
            // ignored.
            var progress = new Progress<double>(value =>
            {
                if (!ReferenceEquals(liveAudioDownloadCts, cts) || cts.IsCancellationRequested || isDisposed) return;
                LiveAudioProgress = value;
                LiveAudioStatusText = value >= 100
                    ? L("实时音频已就绪", "تولۇقلىما ئاۋاز تەييار")
                    : value >= 72
                        ? L("本地校验", "يەرلىك تەكشۈرۈش")
                        : L($"音频下载 {value / 0.72:0}%", $"ئاۋاز چۈشۈرۈش {value / 0.72:0}%");
            });
            var handle = await liveAudioPackService.DownloadAndPrepareAsync(industry.Key, pack, token, progress, cts.Token);
            // A newer download may have replaced this one during the await; in that case nothing
            // is applied.
            if (!ReferenceEquals(liveAudioDownloadCts, cts) || cts.IsCancellationRequested) return;
            audioPackHandle = handle;
            activeAudioProduct = pack;
            // The first file becomes MediaFilePath for display and persistence, while every file
            // in the pack is handed to playback.
            MediaFilePath = handle.AudioFiles.FirstOrDefault() ?? "";
            PersistMediaFilePath();
            playbackService.ClearBgmTracks(handle.AudioFiles, MediaGain());
            IsLiveAudioReady = true;
            LiveAudioProgress = 100;
            LiveAudioStatusText = L("实时音频已就绪", "تولۇقلىما ئاۋاز تەييار");
            OnPropertyChanged(nameof(AudioModelStatus));
            OnPropertyChanged(nameof(MediaFileName));
            RefreshReadiness();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Only the current download reports failure, so an error from a superseded download
            // cannot overwrite newer state.
            if (ReferenceEquals(liveAudioDownloadCts, cts))
            {
                IsLiveAudioReady = false;
                LiveAudioProgress = 0;
                HasLiveAudioDownloadError = true;
                LiveAudioStatusText = L("实时音频加载失败：" + ex.Message, "تولۇقلىما ئاۋاز يۈكلەش مەغلۇبىيەتلىك: " + ex.Message);
                Log("音频文件无效：" + LiveAudioStatusText);
            }
        }
        finally
        {
            // Only the current download clears the shared fields; the source it created is always
            // disposed.
            if (ReferenceEquals(liveAudioDownloadCts, cts))
            {
                liveAudioDownloadCts = null;
                IsLiveAudioDownloading = false;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Presence events come from the monitor's thread, so handling is moved to the UI thread with
    /// announce on.
    /// </summary>
    private void HandlePresenceChanged(bool present) => Dispatch(() => RefreshAudioReadiness(present, true));

    /// <summary>
    /// The microphone counts as present if either the presence monitor or the selected device says
    /// so. When present and stopped, the status is reset and the meter restarted. When absent, the
    /// level is zeroed and a running session is stopped.
    /// </summary>
    private void RefreshAudioReadiness(bool microphonePresent, bool announce)
    {
        RefreshReadiness();
        if (microphonePresent || IsSelectedMicrophonePresent())
        {
            if (announce) Log(L(StringTable.MicrophoneConnected(), StringTable.MicrophoneConnectedUg()));
            if (!IsRunning)
            {
                StatusText = L("未启动", "ئىشلەتمىگەن");
                microphoneMonitor.Start(SelectedInputDeviceNumber);
            }
            return;
        }
        if (announce) Log(L(StringTable.MicrophoneNotDetected(), StringTable.MicrophoneNotDetectedUg()));
        StatusText = L(StringTable.VideoLiveMicDisconnectedStopped(), StringTable.VideoLiveMicDisconnectedStoppedUg());
        FrequencyText = L("频率：—", "جىلى تىزلىقى: —");
        MicLevel = 0;
        if (IsRunning) StopAudioIfRunning();
    }

    /// <summary>
    /// The raw state is stored immediately on the calling thread so the next diagnostic sees it.
    /// Only the UI update is dispatched. The OK kind maps to normal, recovering maps to
    /// auto-recovering, and any other text maps to abnormal.
    /// </summary>
    private void SetCableStatus(string text)
    {
        lastCableState = text;
        Dispatch(() =>
        {
            RefreshReadiness();
            CableStatusText = text == StringTable.LogKindOk()
                ? L(StringTable.VideoLiveCableOutputNormal(), StringTable.VideoLiveCableOutputNormalUg())
                : text == StringTable.CableStateRecovering()
                    ? L(StringTable.VideoLiveCableOutputAutoRecovering(), StringTable.VideoLiveCableOutputAutoRecoveringUg())
                    : L(StringTable.VideoLiveCableOutputAbnormal(), StringTable.VideoLiveCableOutputAbnormalUg());
            UpdateAudioDiagnostic();
        });
    }

    private void UpdateBufferStatus(long overflowCount) => Dispatch(() =>
    {
        BufferStatusText = L($"算法失败切换：{overflowCount} 次", $"ئاررىتمىكا مەغلۇپ قىلىش ئۆزگەرتىش: {overflowCount} قېتىم");
    });

    /// <summary>
    /// Picks the first matching rule, so order sets priority: cable recovering or failed, output
    /// not playing, the three missing-output cases, a stalled input, clipping within 2 seconds,
    /// then no microphone or no output signal for 5 seconds. For example, a clip 1 second ago with
    /// no microphone signal for 6 seconds reports clipping.
    /// </summary>
    private void UpdateAudioDiagnostic()
    {
        if (!IsRunning)
        {
            AudioDiagnosticText = L(StringTable.VideoLiveDiagNotRunning(), StringTable.VideoLiveDiagNotRunningUg());
            return;
        }
        var now = DateTime.UtcNow;
        string text;
        if (lastCableState == StringTable.CableStateRecovering())
            text = L(StringTable.VideoLiveDiagCableRecovering(), StringTable.VideoLiveDiagCableRecoveringUg());
        else if (lastCableState == StringTable.LogKindError())
            text = L(StringTable.VideoLiveDiagCableFailed(), StringTable.VideoLiveDiagCableFailedUg());
        else if (!playbackService.IsOutputPlaying)
            text = L(StringTable.VideoLiveDiagOutputNotPlaying(), StringTable.VideoLiveDiagOutputNotPlayingUg());
        else if (!playbackService.HasRecentOutputSignal && playbackService.HasMediaSource && !playbackService.HasInputData)
            text = L(StringTable.VideoLiveDiagMediaNoOutput(), StringTable.VideoLiveDiagMediaNoOutputUg());
        else if (!playbackService.HasRecentOutputSignal && playbackService.HasInputData)
            text = L(StringTable.VideoLiveDiagMicNoOutput(), StringTable.VideoLiveDiagMicNoOutputUg());
        else if (!playbackService.HasRecentOutputSignal && !playbackService.HasInputData && !playbackService.HasMediaSource)
            text = L(StringTable.VideoLiveDiagNoInputNoMedia(), StringTable.VideoLiveDiagNoInputNoMediaUg());
        else if (playbackService.InputStreamStalled)
            text = L(StringTable.VideoLiveDiagMicStalled(), StringTable.VideoLiveDiagMicStalledUg());
        else if ((now - lastClipAt).TotalSeconds < 2)
            text = L(StringTable.VideoLiveDiagInputClipping(), StringTable.VideoLiveDiagInputClippingUg());
        else if ((now - lastInputSignalAt).TotalSeconds >= 5)
            text = L(StringTable.VideoLiveDiagNoMicSignal(), StringTable.VideoLiveDiagNoMicSignalUg());
        else if ((now - lastOutputSignalAt).TotalSeconds >= 5)
            text = L(StringTable.VideoLiveDiagNoOutputSignal(), StringTable.VideoLiveDiagNoOutputSignalUg());
        else
            text = L(StringTable.VideoLiveDiagAudioChainOk(), StringTable.VideoLiveDiagAudioChainOkUg());
        AudioDiagnosticText = text;
    }

    private string FriendlyError(Exception ex) => StartupException.Create(ex, Grade.Unspecified).ToDisplayString(uyghurLanguage);

    /// <summary>
    /// Returns cable state to idle and zeroes the meters and counters. RefreshReadiness can then
    /// rewrite the idle cable text, and the diagnostic shows its not-running text while stopped.
    /// </summary>
    private void ResetAudioStatus()
    {
        lastCableState = StringTable.CableStateIdle();
        MicLevel = 0;
        OutputLevel = 0;
        CableStatusText = L(StringTable.VideoLiveCableOutputUnchecked(), StringTable.VideoLiveCableOutputUncheckedUg());
        BufferStatusText = L("算法失败切换：0 次", "ئاررىتمىكا مەغلۇپ قىلىش ئۆزگەرتىش: 0 قېتىم");
        RefreshReadiness();
        UpdateAudioDiagnostic();
    }

    /// <summary>
    /// Ignored while running. Deletes the stored device, volume, BGM and media values, but not the
    /// industry, product, voice or favorite. Reassigning volume and automatic mode then runs their
    /// change handlers, which persist the defaults again.
    /// </summary>
    [RelayCommand]
    private void RestoreAudioDefaults()
    {
        if (IsRunning) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            key?.DeleteValue(InputDeviceNumberValue, false);
            key?.DeleteValue(V2MediaVolumeValue, false);
            key?.DeleteValue(AutomaticBgmValue, false);
            key?.DeleteValue(BgmReferenceValue, false);
            key?.DeleteValue(MediaFileValue, false);
        }
        catch { }
        RefreshInputDevices();
        // The first entry is always the placeholder with index -1, so SelectedInputDeviceNumber
        // then falls back to the device AudioDeviceHelper finds.
        SelectedInputDevice = InputDevices.FirstOrDefault();
        MediaVolume = DefaultMediaVolume;
        AutomaticBgm = true;
        MediaFilePath = "";
        IsLiveAudioReady = false;
        LiveAudioProgress = 0;
        LiveAudioStatusText = L("请选择实时音频文件", "تولۇقلىما ئاۋاز ھۆججىتىنى تاللاڭ");
        playbackService.ClearBgmTracks(null, MediaGain());
        CalibrateBgm();
        ResetAudioStatus();
        StatusText = L(StringTable.VideoLiveDefaultsRestored(), StringTable.VideoLiveDefaultsRestoredUg());
    }

    /// <summary>
    /// Percent to linear gain, clamped to 0..2. For example, 150 gives 1.5, 250 gives 2.0, and
    /// negative values give 0.
    /// </summary>
    private static float ToGain(double volume) => (float)Math.Clamp(volume / 100d, 0d, 2d);

    private float MediaGain() => ToGain(MediaVolume);

    [RelayCommand]
    private void CalibrateBgm()
    {
        // Zeroing the reference makes the engine learn a new one; RefreshBgmStatus later copies
        // and persists a positive reference it reports while running.
        restoredBgmReference = 0;
        playbackService.SetBgmState(AutomaticBgm, 0f);
        PersistBgmSettings();
        OnPropertyChanged(nameof(BgmStatusText));
    }

    [RelayCommand]
    private void BgmDown() => AdjustVolume(-2);
    [RelayCommand]
    private void BgmUp() => AdjustVolume(2);
    /// <summary>
    /// Moves the volume by the given number of percentage points within 0..200, e.g. 199 + 2 gives
    /// 200.
    /// </summary>
    private void AdjustVolume(double delta) => MediaVolume = Math.Clamp(MediaVolume + delta, 0, 200);
    [RelayCommand]
    private void SaveBgmFavorite()
    {
        // Refreshing first copies the engine's current reference into restoredBgmReference while
        // running, so the saved favorite includes it.
        RefreshBgmStatus();
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue(BgmFavoriteValue, JsonSerializer.Serialize(new BgmFavorite(MediaVolume, AutomaticBgm, restoredBgmReference)));
            HasBgmFavorite = true;
            Log(L("已保存当前背景音量与自动匹配偏好", "ھازىرقى پوششە مۇزىكا ئاۋاز كۈچى ۋە ئاپتوماتىك ماسلاشتۇرۇشنى ساقلىدى"));
        }
        catch
        {
            Log(L("无法保存常用音量，请检查当前用户设置权限", "دائىم ئىشلىتىلىدىغان ئاۋاز كۈچىنى ساقلىيالمايدۇ، باشقۇرغۇچى تەڭشەك ھوقۇقىنى تەكشۈرۈڭ"));
        }
    }
    [RelayCommand]
    private void RestoreBgmFavorite()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            var profile = key?.GetValue(BgmFavoriteValue) as string;
            var restored = profile is null ? null : JsonSerializer.Deserialize<BgmFavorite>(profile);
            if (restored is null
                || !double.IsFinite(restored.Volume) || !float.IsFinite(restored.Reference)
                || restored.Volume < 0 || restored.Volume > 200
                || restored.Reference < 0f || restored.Reference > 1f)
                return;

            suppressBgmPersistence = true;
            MediaVolume = restored.Volume;
            AutomaticBgm = restored.Automatic;
            restoredBgmReference = restored.Reference;
        }
        catch
        {
            return;
        }
        finally
        {
            suppressBgmPersistence = false;
        }
        playbackService.SetBgmVolume(MediaGain());
        playbackService.SetBgmState(AutomaticBgm, restoredBgmReference);
        PersistBgmSettings();
        OnPropertyChanged(nameof(BgmStatusText));
    }
    /// <summary>
    /// Tries the invariant culture first, then the current culture (e.g. "12,5" under a
    /// comma-decimal culture); NaN and infinity are rejected.
    /// </summary>
    private static bool TryReadStoredDouble(string? value, out double parsed) => (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.TryParse(value, out parsed)) && double.IsFinite(parsed);

    /// <summary>
    /// Copies the engine's BGM meters while running and zeroes them when stopped. A new positive
    /// reference from the engine is adopted and persisted.
    /// </summary>
    private void RefreshBgmStatus()
    {
        var status = playbackService.BgmStatus;
        BgmLevel = IsRunning ? status.MusicRms : 0f;
        VoiceLevel = IsRunning ? status.VoiceRms : 0f;
        BgmCorrectionDb = IsRunning ? status.CorrectionDb : 0f;
        if (IsRunning && status.ReferenceRms > 0f && status.ReferenceRms != restoredBgmReference)
        {
            restoredBgmReference = status.ReferenceRms;
            PersistBgmSettings();
        }
        OnPropertyChanged(nameof(BgmStatusText));
    }

    /// <summary>
    /// A missing or invalid volume falls back to 25. Automatic mode is on unless the stored value
    /// is exactly "0". A missing reference leaves the field at 0. The resulting state is pushed to
    /// the engine once suppression has ended.
    /// </summary>
    private void LoadBgmSettings()
    {
        suppressBgmPersistence = true;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            if (TryReadStoredDouble(key?.GetValue(V2MediaVolumeValue) as string, out var parsedVolume))
                MediaVolume = Math.Clamp(parsedVolume, 0, 200);
            else
                MediaVolume = DefaultMediaVolume;
            AutomaticBgm = (key?.GetValue(AutomaticBgmValue) as string) != "0";
            if (TryReadStoredDouble(key?.GetValue(BgmReferenceValue) as string, out var parsedReference))
                restoredBgmReference = (float)Math.Clamp(parsedReference, 0, 1);
            HasBgmFavorite = key?.GetValue(BgmFavoriteValue) is string;
        }
        catch
        {
            MediaVolume = DefaultMediaVolume;
        }
        finally
        {
            suppressBgmPersistence = false;
        }
        playbackService.ClearBgmTracks(null, MediaGain());
        playbackService.SetBgmState(AutomaticBgm, restoredBgmReference);
    }

    /// <summary>
    /// Deletes AlgorithmValue and MediaVolumeValue if present. The key is opened writable and is
    /// not created if absent; errors are ignored.
    /// </summary>
    private static void RemoveLegacySettings()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key, true);
            key?.DeleteValue(AlgorithmValue, false);
            key?.DeleteValue(MediaVolumeValue, false);
        }
        catch { }
    }

    /// <summary>
    /// Writes volume, automatic flag and reference with the invariant culture and the round-trip
    /// format from StringTable, so LoadBgmSettings' first parse reads them back. The two
    /// AlgorithmValue and MediaVolumeValue names are deleted on each write.
    /// </summary>
    private void PersistBgmSettings()
    {
        if (suppressBgmPersistence) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            if (key is null) return;
            key.DeleteValue(AlgorithmValue, false);
            key.DeleteValue(MediaVolumeValue, false);
            key.SetValue(V2MediaVolumeValue, Math.Clamp(MediaVolume, 0, 200).ToString(StringTable.VideoLiveRoundTripNumberFormat(), CultureInfo.InvariantCulture));
            key.SetValue(AutomaticBgmValue, AutomaticBgm ? StringTable.NumberOneString() : "0");
            key.SetValue(BgmReferenceValue, restoredBgmReference.ToString(StringTable.VideoLiveRoundTripNumberFormat(), CultureInfo.InvariantCulture));
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the list with a placeholder at index -1 first, then each wave-in device. The
    /// previous selection is kept by index; otherwise the placeholder is selected. While stopped,
    /// the meter restarts on the new selection.
    /// </summary>
    [RelayCommand]
    private void RefreshInputDevices()
    {
        var previousIndex = SelectedInputDevice?.Index ?? -1;
        InputDevices.Clear();
        InputDevices.Add(new AudioInputDeviceOption(-1, L("未检测到输入设备", "كىرگۈزۈش ئۈسكۈنىسى بايقالمىدى")));
        foreach (var (index, name) in AudioDeviceHelper.EnumerateWaveInNames())
        {
            InputDevices.Add(new AudioInputDeviceOption(index, name));
        }

        SelectedInputDevice = InputDevices.FirstOrDefault(device => device.Index == previousIndex)
            ?? InputDevices.FirstOrDefault();

        if (!IsRunning)
        {
            microphoneMonitor.Stop();
            microphoneMonitor.Start(SelectedInputDeviceNumber);
        }

        RefreshReadiness();
    }

    /// <summary>
    /// A stored index is accepted only if it is non-negative and its product name is usable;
    /// otherwise the placeholder is chosen. The flag is set before persisting so a placeholder
    /// choice is written back as -1. After any outcome the flag ends up true.
    /// </summary>
    private void RestoreInputDeviceSelection()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            if (int.TryParse(key?.GetValue(InputDeviceNumberValue) as string, out var saved))
            {
                var savedName = AudioDeviceHelper.GetWaveInProductName(saved);
                SelectedInputDevice = saved >= 0 && AudioDeviceHelper.IsUsableDeviceName(savedName)
                    ? InputDevices.FirstOrDefault(x => x.Index == saved)
                    : InputDevices.FirstOrDefault();
                inputDeviceSelectionLoaded = true;
                if (SelectedInputDevice?.Index == -1)
                    PersistSelectedInputDevice();
            }
        }
        catch { }
        inputDeviceSelectionLoaded = true;
    }

    /// <summary>
    /// Stores the index as text, with -1 when nothing is selected; skipped until the stored
    /// selection has been read.
    /// </summary>
    private void PersistSelectedInputDevice()
    {
        if (!inputDeviceSelectionLoaded) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Key);
            key?.SetValue(
                InputDeviceNumberValue,
                (SelectedInputDevice?.Index ?? -1).ToString());
        }
        catch { }
    }

    /// <summary>
    /// A resolved device number is checked directly; with no device number the presence monitor
    /// decides.
    /// </summary>
    private bool IsSelectedMicrophonePresent() => SelectedInputDeviceNumber is int deviceNumber
        ? AudioDeviceHelper.IsUsableWaveInDevice(deviceNumber)
        : presenceMonitor.IsMicrophonePresent;

    /// <summary>
    /// The cable counts as ready only if its render device exists and the cable state is neither
    /// recovering nor error. The cable text is rewritten only while idle, so status set by
    /// SetCableStatus during a run is kept.
    /// </summary>
    private void RefreshReadiness()
    {
        IsMicrophoneReady = IsSelectedMicrophonePresent();
        var cableFailed = lastCableState == StringTable.CableStateRecovering() || lastCableState == StringTable.LogKindError();
        IsCableReady = !cableFailed && AudioDeviceHelper.RenderDeviceExists(StringTable.VideoLiveCableDeviceName());
        if (lastCableState == StringTable.CableStateIdle())
            CableStatusText = IsCableReady ? L(StringTable.VideoLiveCableDeviceReady(), StringTable.VideoLiveCableDeviceReadyUg()) : L(StringTable.VideoLiveCableDeviceNotFound(), StringTable.VideoLiveCableDeviceNotFoundUg());
    }

    /// <summary>
    /// Invoke runs synchronously on the UI thread, since Logs is bound there.
    /// </summary>
    [RelayCommand]
    private void ClearLogs() => Application.Current.Dispatcher.Invoke(Logs.Clear);

    /// <summary>
    /// Stops the engine and ends usage tracking. IsRunning is not changed here;
    /// HandlePlaybackStopped resets it when playbackService raises Stopped.
    /// </summary>
    public void StopAudioIfRunning()
    {
        activeMonitor?.Stop();
        playbackService.Stop();
        authService.StopUsageAsync(AudioRunId);
    }

    /// <summary>
    /// Lines carrying one of the model markers are replaced by a model status line and update
    /// AudioModelName and AudioModelActive. A model is active only when its line also contains the
    /// ready marker. All other lines are sanitized. Logs keeps the latest 300 entries, dropping the
    /// oldest.
    /// </summary>
    private void Log(string message)
    {
        var isDialogue = message.StartsWith(StringTable.VideoLiveAiRnnoiseLogMarker(), StringComparison.Ordinal);
        var isSecondary = message.StartsWith(StringTable.VideoLiveAiAudioShieldLogMarker(), StringComparison.Ordinal);
        // The non-short-circuit | on two bools gives the same result as ||.
        var updatesModel = isDialogue | isSecondary || message.StartsWith(StringTable.VideoLiveAiLogMarker(), StringComparison.Ordinal);
        var modelName = isDialogue ? StringTable.VideoLiveDialogueDenoiseModel() : isSecondary ? StringTable.VideoLiveSecondaryDenoiseModel() : L(StringTable.VideoLiveAiAudioModel(), StringTable.VideoLiveAiAudioModelUg());
        var modelActive = updatesModel && message.Contains(StringTable.VideoLiveAiReadyMarker(), StringComparison.Ordinal);
        var line = updatesModel
            ? modelActive
                ? StringTable.VideoLiveModelNameOpenBracket() + modelName + StringTable.VideoLiveModelNameCloseBracket() + L(StringTable.VideoLiveModelEnabled(), StringTable.VideoLiveModelEnabledUg())
                : StringTable.VideoLiveModelNameOpenBracket() + modelName + StringTable.VideoLiveModelNameCloseBracket() + L(StringTable.VideoLiveModelDisabledPassthrough(), StringTable.VideoLiveModelDisabledPassthroughUg())
            : AudioLogSanitizer.SanitizeLine(message, L("音频统计已更新", "ئاۋاز سانلىق مەلۇماتى يېڭىلاندى"));
        Dispatch(() =>
        {
            if (updatesModel)
            {
                AudioModelName = modelName;
                AudioModelActive = modelActive;
            }
            Logs.Add(new LogEntry(line));
            while (Logs.Count > 300) Logs.RemoveAt(0);
        });
    }

    /// <summary>
    /// Runs on the UI thread after the engine stops. The meter restart is moved to the thread pool
    /// so device opening does not block the UI.
    /// </summary>
    private void HandlePlaybackStopped() => Dispatch(() =>
    {
        IsRunning = false;
        RefreshReadiness();
        authService.StopUsageAsync(AudioRunId);
        ShowTips = true;
        StatusText = L("已停止", "توختىتىلدى");
        MicLevel = 0;
        FrequencyText = L("频率：—", "جىلى تىزلىقى: —");
        StopElapsedTimer();
        ResetAudioStatus();
        _ = Task.Run(() => microphoneMonitor.Start(SelectedInputDeviceNumber));
    });

    /// <summary>
    /// Runs on the thread pool in the stop path of ToggleAudioAsync.
    /// </summary>
    private void StopActiveMonitor()
    {
        activeMonitor?.Stop();
        microphoneMonitor.Start(SelectedInputDeviceNumber);
    }

    /// <summary>
    /// Reading Exception marks a faulted late start as observed. Playback is then stopped, so a
    /// capture that finished after the timeout does not keep running.
    /// </summary>
    private void StopAfterLateStart(Task startTask)
    {
        _ = startTask.Exception;
        try
        {
            playbackService.Stop();
        }
        catch { }
    }

    public string MicLevelText => FormatDecibels(MicLevel);
    public string OutputLevelText => FormatDecibels(OutputLevel);
    /// <summary>
    /// For example, running with MicLevel 0.5 gives 1.08 + 0.55 = 1.63; stopped, the same level
    /// gives 1.38.
    /// </summary>
    public double MicScale => IsRunning ? 1.08 + MicLevel * 1.1 : 1.03 + MicLevel * 0.7;
    public double MicGlow => IsRunning ? 0.2 + MicLevel * 0.65 : 0.08 + MicLevel * 0.4;
    /// <summary>
    /// Zero while stopped; otherwise 0.3 to 1.0, driven by the louder of the two meters.
    /// </summary>
    public double ButtonPulseOpacity => !IsRunning ? 0 : 0.3 + Math.Clamp(Math.Max(MicLevel, OutputLevel), 0, 1) * 0.7;

    /// <summary>
    /// RMS of 0.001 or less shows a dash. Otherwise it shows dB clamped to -60..0, e.g. 0.5 gives
    /// "-6.0 dB" and 1.5 is clamped to "0.0 dB".
    /// </summary>
    private static string FormatDecibels(double rms) => rms <= 0.001
        ? "—"
        : $"{Math.Clamp(20 * Math.Log10(rms), -60, 0):0.0} dB";

    /// <summary>
    /// Radio-button adapters for the four output modes; as with the voice adapters, only setting
    /// true has an effect.
    /// </summary>
    public bool IsStereoSamePhase
    {
        get => SelectedOutputMode == Level.SamePhase;
        set { if (value) SelectedOutputMode = Level.SamePhase; }
    }
    public bool IsLeftOnly
    {
        get => SelectedOutputMode == Level.LeftOnly;
        set { if (value) SelectedOutputMode = Level.LeftOnly; }
    }
    public bool IsRightOnly
    {
        get => SelectedOutputMode == Level.RightOnly;
        set { if (value) SelectedOutputMode = Level.RightOnly; }
    }
    public bool IsInvertedReference
    {
        get => SelectedOutputMode == Level.InvertedReference;
        set { if (value) SelectedOutputMode = Level.InvertedReference; }
    }

    partial void OnIsRunningChanged(bool value) => AudioEngineProvider.Instance.SetToggleRunning(AudioRunId, value);
    /// <summary>
    /// Skipped during bulk loads; otherwise the new gain goes to the engine and is persisted.
    /// </summary>
    partial void OnMediaVolumeChanged(double value)
    {
        if (suppressBgmPersistence) return;
        playbackService.SetBgmVolume(MediaGain());
        PersistBgmSettings();
        OnPropertyChanged(nameof(BgmStatusText));
    }
    partial void OnAutomaticBgmChanged(bool value)
    {
        if (suppressBgmPersistence) return;
        playbackService.SetBgmState(value, restoredBgmReference);
        PersistBgmSettings();
    }
    /// <summary>
    /// Products are rebuilt even while industryChanging is set, so catalog loading can search the
    /// new list; persisting and downloading are skipped in that case.
    /// </summary>
    partial void OnSelectedIndustryChanged(VideohaoAudioIndustry? value)
    {
        RepopulateProducts(value);
        if (industryChanging) return;
        PersistAudioSelection();
        liveAudioCatalogTask = DownloadCurrentPackAsync();
    }
    /// <summary>
    /// Skipped both while products are being rebuilt and while an industry change is in progress,
    /// so one list change triggers at most one download.
    /// </summary>
    partial void OnSelectedProductChanged(VideohaoAudioProduct? value)
    {
        if (productChanging || industryChanging) return;
        PersistAudioSelection();
        liveAudioCatalogTask = DownloadCurrentPackAsync();
    }
    partial void OnSelectedVoiceChanged(string value)
    {
        if (industryChanging) return;
        PersistAudioSelection();
        liveAudioCatalogTask = DownloadCurrentPackAsync();
    }
    /// <summary>
    /// The device is persisted (once loading has finished) and readiness refreshed. The meter is
    /// restarted on the new device only while stopped, because a running capture keeps its device.
    /// </summary>
    partial void OnSelectedInputDeviceChanged(AudioInputDeviceOption? value)
    {
        PersistSelectedInputDevice();
        RefreshReadiness();
        if (IsRunning) return;
        microphoneMonitor.Stop();
        microphoneMonitor.Start(SelectedInputDeviceNumber);
        RefreshAudioReadiness(presenceMonitor.IsMicrophonePresent, false);
    }
    partial void OnSelectedOutputModeChanged(Level value)
    {
        playbackService.SetOutputMode(value);
    }

    /// <summary>
    /// Every localized string goes through here; the language is fixed until ApplyLanguage changes
    /// it.
    /// </summary>
    private string L(string chinese, string uyghur) => uyghurLanguage ? uyghur : chinese;

    /// <summary>
    /// An empty property name tells WPF that every property changed, so all computed texts
    /// re-evaluate. Values stored in fields, such as StatusText, keep their old language until next
    /// assigned.
    /// </summary>
    public void ApplyLanguage(bool isUyghur)
    {
        if (uyghurLanguage == isUyghur) return;
        uyghurLanguage = isUyghur;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The flag is set first, so Dispatch and QueueLevel work that is already queued turns into
    /// no-ops. Then the download is cancelled, the engine provider and usage tracking are told the
    /// run is over, the timer stops, and both monitors and the engine are released.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        liveAudioDownloadCts?.Cancel();
        AudioEngineProvider.Instance.SetToggleRunning(AudioRunId, false);
        authService.StopUsageAsync(AudioRunId);
        StopElapsedTimer();
        presenceMonitor.Dispose();
        microphoneMonitor.Dispose();
        playbackService.Reset();
    }

    /// <summary>
    /// Posts the action to the UI thread asynchronously and checks isDisposed again when it runs.
    /// It does nothing without an application dispatcher or once shutdown has begun; scheduling
    /// errors are swallowed.
    /// </summary>
    private void Dispatch(Action action)
    {
        if (isDisposed) return;
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (!isDisposed) action();
            }));
        }
        catch { }
    }

    /// <summary>
    /// Called from audio threads. A level above 0.01 counts as signal for the 5-second diagnostic
    /// window, and 0.98 or more counts as a clip for the 2-second window.
    /// </summary>
    private void HandleMicrophoneLevel(float level)
    {
        AudioEngineProvider.Instance.PublishInputLevel(AudioRunId, level);
        if (level > 0.01f) lastInputSignalAt = DateTime.UtcNow;
        if (level >= 0.98f) lastClipAt = DateTime.UtcNow;
        QueueLevel(level, true);
    }

    private void HandleOutputLevel(float level)
    {
        AudioEngineProvider.Instance.PublishOutputLevel(AudioRunId, level);
        if (level > 0.01f) lastOutputSignalAt = DateTime.UtcNow;
        QueueLevel(level, false);
    }

    /// <summary>
    /// Coalesces level updates. The first caller sets the flag and schedules one UI update; later
    /// callers only overwrite the pending value. The UI callback clears the flag before reading, so
    /// a sample arriving after the read schedules a new update. Each update smooths: new = 0.55·old
    /// + 0.45·pending, so a jump from 0 to 1 shows 0.45, then 0.6975.
    /// </summary>
    private void QueueLevel(float level, bool isMicLevel)
    {
        if (isDisposed) return;
        level = Math.Clamp(level, 0f, 1f);
        if (isMicLevel)
        {
            Volatile.Write(ref pendingMicLevel, level);
            if (Interlocked.Exchange(ref _micDispatchQueued, 1) != 0) return;
        }
        else
        {
            Volatile.Write(ref pendingOutputLevel, level);
            if (Interlocked.Exchange(ref _outputDispatchQueued, 1) != 0) return;
        }
        // The flag is reset when there is no dispatcher, so later samples can try scheduling
        // again.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            if (isMicLevel) Interlocked.Exchange(ref _micDispatchQueued, 0);
            else Interlocked.Exchange(ref _outputDispatchQueued, 0);
            return;
        }
        dispatcher.BeginInvoke(new Action(() =>
        {
            if (isMicLevel) Interlocked.Exchange(ref _micDispatchQueued, 0);
            else Interlocked.Exchange(ref _outputDispatchQueued, 0);
            if (isDisposed) return;
            var pending = isMicLevel ? Volatile.Read(ref pendingMicLevel) : Volatile.Read(ref pendingOutputLevel);
            if (isMicLevel)
            {
                MicLevel = MicLevel * 0.55 + pending * 0.45;
                return;
            }
            OutputLevel = OutputLevel * 0.55 + pending * 0.45;
        }));
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread; UpdateElapsedStatus moves its UI
    /// work through Dispatch.
    /// </summary>
    private void StartElapsedTimer()
    {
        elapsedTimer = new System.Timers.Timer(1000) { AutoReset = true };
        elapsedTimer.Elapsed += UpdateElapsedStatus;
        elapsedTimer.Start();
    }

    /// <summary>
    /// Also refreshes the BGM meters, which zero out because every stop path clears IsRunning
    /// before calling this.
    /// </summary>
    private void StopElapsedTimer()
    {
        elapsedTimer?.Stop();
        elapsedTimer?.Dispose();
        elapsedTimer = null;
        Uptime = "";
        RefreshBgmStatus();
    }

    /// <summary>
    /// JSON shape of the saved favorite; RestoreBgmFavorite validates each field after
    /// deserializing.
    /// </summary>
    private sealed record BgmFavorite(double Volume, bool Automatic, float Reference);

    /// <summary>
    /// Hours come from TotalHours, so runs past a day keep counting, e.g. 25 hours shows "25时…".
    /// For example, 65 seconds gives "1分5秒" and 3725 seconds gives "1时2分5秒". The text is built on
    /// the timer thread and applied through Dispatch with the BGM and diagnostic refresh.
    /// </summary>
    private void UpdateElapsedStatus(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            var elapsed = DateTime.Now - startedAt;
            var hours = (int)elapsed.TotalHours;
            var minutes = elapsed.Minutes;
            var seconds = elapsed.Seconds;
            var text = hours <= 0
                ? minutes <= 0
                    ? $"{seconds}秒"
                    : $"{minutes}分{seconds}秒"
                : $"{hours}时{minutes}分{seconds}秒";
            Dispatch(() =>
            {
                Uptime = text;
                RefreshBgmStatus();
                UpdateAudioDiagnostic();
            });
        }
        catch { }
    }
}
