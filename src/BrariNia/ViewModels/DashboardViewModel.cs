/*
 * Backs the dashboard page with bilingual Chinese and Uyghur display text, and with mirrored
 * layout values chosen by _isUyghur. Its load routine counts NAudio devices, queries the backend
 * dashboard and runs a render-device self-check. Two timers keep the clock-dependent text and the
 * audio level meters current. Loads go through _loadGate so concurrent callers share one in-flight
 * task; EnsureLoadedAsync only starts the first load, while LoadAsync and RefreshAsync reload.
 * ApplyLanguage flips the language, translates the stored backend status and re-raises every
 * property. Log writes, timer updates and log clearing are marshalled to the WPF dispatcher, and
 * Dispose stops the timers the constructor starts.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media;
using BrariNia.Services;
using App.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariNia.Models;
using Localization;
using NAudio.Wave;

namespace BrariNia.ViewModels;

public partial class DashboardViewModel : ObservableObject, IDisposable
{
    private readonly AuthService _auth;
    private readonly ApiService _api;
    /// <summary>
    /// Receives a page key such as "Settings"; the navigation commands below ignore its bool
    /// result.
    /// </summary>
    private readonly Func<string, bool> _navigateAction;
    private readonly SettingsService _settings;
    /// <summary>
    /// Guards _loadTask and _hasLoaded so EnsureLoadedAsync and LoadAsync never start two
    /// overlapping loads.
    /// </summary>
    private readonly object _loadGate = new();
    /// <summary>
    /// Not readonly because ApplyLanguage changes it; every Localize call and layout property reads
    /// it at the moment it is evaluated.
    /// </summary>
    private bool _isUyghur;
    private System.Timers.Timer? _refreshTimer;
    private System.Timers.Timer? _meterTimer;
    /// <summary>
    /// Set at the start of a load, not when it finishes.
    /// </summary>
    private bool _hasLoaded;
    /// <summary>
    /// The most recently started load, handed back to callers while it is still running.
    /// </summary>
    private Task? _loadTask;

    /// <summary>
    /// Every backend status text assigned by the constructor or LoadOnceAsync, paired by language.
    /// ApplyLanguage uses these pairs to translate the current BackendStatus, so a new status text
    /// has to be added here or it keeps the old language after a switch.
    /// </summary>
    private static readonly (string Zh, string Ug)[] BackendStatusTexts =
    [
        ("正在连接", "باغلىنىۋاتىدۇ"),
        ("检查中", "تەكشۈرۈۋاتىدۇ"),
        ("连接正常", "باغلىنىش ئادەتتىكى"),
        ("未连接", "باغلىنالمىدى")
    ];

    /// <summary>
    /// The status fields' initializers hold Chinese text, so each one is reassigned through
    /// Localize to match the starting language. Both timers start here, so the instance must be
    /// disposed to stop them.
    /// </summary>
    public DashboardViewModel(AuthService auth, ApiService api, SettingsService settings, Func<string, bool> navigateAction, bool isUyghur = false)
    {
        _auth = auth;
        _api = api;
        _settings = settings;
        _navigateAction = navigateAction;
        _isUyghur = isUyghur;
        AudioEngineStatus = Localize("停止", "توختىتىلدى");
        BackendStatus = Localize("正在连接", "باغلىنىۋاتىدۇ");
        SystemStatusText = Localize("正常工作", "نورمال ئىشلەۋاتىدۇ");
        MonitorStatusText = Localize("停止", "توختىتىلدى");
        InitializeTimers();
    }

    /// <summary>
    /// Read from AuthService on each access; after a load replaces the user,
    /// NotifyMembershipProperties re-raises the properties built on it.
    /// </summary>
    public User? User => _auth.CurrentUser;

    // ── 欢迎问候 ──────────────────────────────────────────
    public string Username => User?.Username ?? "用户";

    /// <summary>
    /// The layout properties below mirror the page for right-to-left Uyghur: column indices swap
    /// between 0 and 2 (or 0 and 4), alignments and margins flip sides, the fixed 300-pixel column
    /// moves from the third to the first grid column, and text rendering switches to ideal,
    /// animated hinting.
    /// </summary>
    public FontFamily DashboardFontFamily =>
        _isUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;

    public FontFamily DashboardBoldFontFamily =>
        _isUyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;

    public string DashboardFlowDirection => _isUyghur ? "RightToLeft" : "LeftToRight";

    public int WorkspaceColumn => _isUyghur ? 2 : 0;

    public int MonitorColumn => _isUyghur ? 0 : 2;

    public GridLength FirstPageColumnWidth =>
        _isUyghur ? new GridLength(300) : new GridLength(1, GridUnitType.Star);

    public GridLength ThirdPageColumnWidth =>
        _isUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(300);

    public TextFormattingMode DashboardTextFormattingMode =>
        _isUyghur ? TextFormattingMode.Ideal : TextFormattingMode.Display;

    public TextHintingMode DashboardTextHintingMode =>
        _isUyghur ? TextHintingMode.Animated : TextHintingMode.Fixed;

    public TextRenderingMode DashboardTextRenderingMode =>
        _isUyghur ? TextRenderingMode.Auto : TextRenderingMode.ClearType;

    public TextAlignment DashboardTextAlignment => TextAlignment.Left;

    public TextAlignment DashboardAnnouncementTextAlignment =>
        _isUyghur ? TextAlignment.Right : TextAlignment.Left;

    public HorizontalAlignment DashboardTitleAlignment =>
        _isUyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public HorizontalAlignment DashboardActionsAlignment =>
        _isUyghur ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public HorizontalAlignment DashboardLevelFillAlignment =>
        _isUyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public int DashboardDeviceStatusColumn => _isUyghur ? 0 : 2;

    public int DashboardDeviceIconColumn => _isUyghur ? 2 : 0;

    public TextAlignment DashboardDeviceStatusAlignment =>
        _isUyghur ? TextAlignment.Left : TextAlignment.Right;

    public TextAlignment DashboardDeviceLabelAlignment =>
        _isUyghur ? TextAlignment.Right : TextAlignment.Left;

    public HorizontalAlignment DashboardDeviceIconAlignment =>
        _isUyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public Thickness DashboardDeviceLabelMargin =>
        _isUyghur ? new Thickness(0, 0, 9, 0) : new Thickness(9, 0, 0, 0);

    public HorizontalAlignment EngineRingAlignment =>
        _isUyghur ? HorizontalAlignment.Left : HorizontalAlignment.Right;

    public int DashboardTitleColumn => _isUyghur ? 2 : 0;

    public int DashboardActionsColumn => _isUyghur ? 0 : 2;

    public int DashboardDouyinColumn => _isUyghur ? 4 : 0;

    public int DashboardVideoLiveColumn => 2;

    public int DashboardVideoProcessColumn => _isUyghur ? 0 : 4;

    /// <summary>
    /// Computed from the local clock on every read; the refresh timer re-raises it each second so
    /// the wording changes without a reload. The Chinese branch has five ranges with a separate
    /// band for hours 12 and 13, the Uyghur branch four; at 13:30 both pick their third text. The
    /// name comes first in Uyghur and last in Chinese.
    /// </summary>
    public string Greeting
    {
        get
        {
            if (_isUyghur)
            {
                var uyghurHour = DateTime.Now.Hour;
                var part = uyghurHour < 6 ? "سەھەر بەخەير"
                            : uyghurHour < 12 ? "چۈشتىن بۇرۇن"
                            : uyghurHour < 18 ? "چۈشتىن كېيىن"
                            : "كەچكى ھىس";
                return $"{Username}، {part}";
            }

            var hour = DateTime.Now.Hour;
            var prefix = hour < 6 ? "凌晨好" :
                         hour < 12 ? "上午好" :
                         hour < 14 ? "中午好" :
                         hour < 18 ? "下午好" : "晚上好";
            return $"{prefix}，{Username}";
        }
    }
    /// <summary>
    /// The time in the text is taken when the property is read.
    /// </summary>
    public string WelcomeSubtitle
    {
        get
        {
            if (_isUyghur)
                return $"بۈگۈن نۇرغۇن تەڭشەك تەييار چاغلانغان، بەختلىك يېڭىچە ئۆسۈش \u200b\u200b\u200b\u200bمۇھىت {DateTime.Now:HH:mm:ss}";
            return $"今天已为您准备好直播控制台 {DateTime.Now:HH:mm:ss}";
        }
    }
    public string RefreshTooltip => Localize("刷新", "تازىلاش");
    public string DouyinTitle => Localize("抖音功能", "تىكتوك ئىقتىدارلىرى");
    public string DouyinSubtitle => Localize("直播间管理与互动", "ئېفىر بۆلمىسى باشقۇرۇش ۋە ئۆزئارا ھەمكارلىشىش");
    public string VideoLiveTitle => Localize("视频推流", "سىن ئېقىمى");
    public string VideoLiveSubtitle => Localize("推送至抖音直播间", "تىكتوك جانلىق بۆلمىسىگە ئىتتىرىش");
    public string VideoProcessTitle => Localize("视频处理", "سىن بىر تەرەپ قىلىش");
    public string VideoProcessSubtitle => Localize("视频剪辑与编辑", "سىن كەسمە ۋە تەھرىرلەش");
    public string BackendServiceTitle => Localize("管理系统服务连接", "باشقۇرۇش سىستېما مۇلازىمىنى باغلىنىش");
    /// <summary>
    /// Compares against the connected text in the current language, which ApplyLanguage keeps in
    /// step; any other status is shown unchanged.
    /// </summary>
    public string BackendServiceReadyText => BackendStatus == Localize("连接正常", "باغلىنىش ئادەتتىكى")
        ? Localize("服务运行正常", "مۇلازىمەت نورمال ئىشلەۋاتىدۇ")
        : BackendStatus;
    public string BackendServiceNote => Localize("检查 IOS 软件是否检查", "IOS يۇمشاق دېتالى تەكشۈرۈشنى تەكشۈرۈڭ");
    /// <summary>
    /// Priority: a non-blank announcement, then the server version while online, then a message
    /// chosen by whether the status is the not-connected text or still pending.
    /// </summary>
    public string BackendAnnouncementText
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Announcement))
                return Announcement.Trim();

            if (IsBackendOnline)
                return Localize("服务端在线，版本 ", "مۇلازىم ئۇلاندى، نەشرى ") + ServerVersion;

            return BackendStatus == Localize("未连接", "باغلىنالمىدى")
                ? Localize("管理系统服务当前不可达，连接正常后将显示服务端公告。",
                    "باشقۇرۇش سىستېما مۇلازىمى ھازىر يەتكىلى بولمايدۇ، باغلىنىش تىزگىنلەنگەندىن كېيىن مۇلازىم ئېلان كۆرسىتىلىدۇ.")
                : Localize("正在请求后端接口...", "ئارقا فون ئۇلانمىسى سوراۋاتىدۇ...");
        }
    }
    /// <summary>
    /// Re-raised by the change hooks of both device counts.
    /// </summary>
    public string DeviceSummaryText
    {
        get
        {
            return Localize($"输入 {InputDeviceCount} / 输出 {OutputDeviceCount}", $"كىرگۈزۈش {InputDeviceCount} / چىقىرىش {OutputDeviceCount}");
        }
    }
    public string MemberStatusTitle => Localize("会员权益", "ئەزالىق ھوقۇقلىرى");
    public string SystemCheckTitle => Localize("系统自检", "سىستېما ئۆزىنى تەكشۈرۈش");
    public string AudioEngineSummaryText => Localize("音频引擎：", "ئاۋاز ماتور: ") + AudioEngineStatus;
    public string ClearLogsText => Localize("清空", "تازىلاش");
    public string LogsTitle => Localize("台账", "تاراز");
    public string UpgradeTitle => Localize("升级专业版", "كەسپىي نەشرىگە يۈكسەلدۈرۈش");
    public string UpgradeDouyinSubtitle => Localize("解锁抖音直播工具", "تىكتوك ئېفىر قوراللىرىنى پېش قىلىش");
    public string UpgradeVideoSubtitle => Localize("推送至抖音直播间", "تىكتوك جانلىق بۆلمىسىگە ئىتتىرىش");
    public string UpgradeProcessSubtitle => Localize("视频剪辑与编辑", "سىن كەسمە ۋە تەھرىرلەش");
    public string EnterVipCenterText => Localize("进入会员中心", "ئەزالىق مەركىزىگە كىرىش");
    public string SettingsTitle => Localize("系统设置", "سىستېما تەڭشىكى");
    public string SettingsSubtitle => Localize("主题与全局配置", "ھاجەت ۋە ئۇمۇمىي سەپلىمە");
    public string WindowsSoundSettingsTooltip => Localize("Windows 声音设置", "Windows ئاۋازى تەڭشەكلىرى");
    /// <summary>
    /// Names the language the button switches to, so it always shows the opposite of the current
    /// one.
    /// </summary>
    public string LanguageSwitchTooltip => _isUyghur ? "中文" : "ئۇيغۇرچە";
    public string LanguageSwitchIconText => _isUyghur ? "中" : "ئ";
    public string EyebrowText => Localize("控制总台", "كونترول پۈتكۈل");
    public string PageTitle => Localize("仪表盘", "بورت مۇندەرىجىسى");
    public string PageSubtitle => Localize("授权状态、更新通道与运行概览", "ھوقۇق ھالىتى، يېڭىلاش قانىلى ۋە مەشغۇلاتقا قاراش");
    public string TodayText => Localize($"今天 {DateTime.Now:MM月dd日}", $"بۈگۈن {DateTime.Now:dd-MM}");
    public string EngineLabel => Localize("引擎", "ماتور");
    public string ReadyText => Localize("就绪", "تەييار");
    public string EngineTitle => "BrariNia";
    public string EngineDescription => Localize("开始引擎，实时检测输入设备", "ماتورنى باشلاڭ، كىرگۈزۈش ئۈسكۈنىسىنى ئەمەلگە ئاشۇرۇڭ");
    public string StartEngineText => Localize("启动引擎", "ماتورنى قوزغات");
    public string InputDeviceText => Localize("输入设备", "كىرگۈزۈش ئۈسكۈنىسى");
    public string OutputDeviceText => Localize("输出设备", "چىقىرىش ئۈسكۈنىسى");
    public string ProcessingStateText => Localize("处理状态", "بىر تەرەپ قىلىش ھالىتى");
    public string DefaultMicrophoneText => Localize("默认麦克风", "سۈكۈت مىكروفون");
    public string DefaultSpeakerText => Localize("默认扬声器", "سۈكۈت سۆزلەتكۈچ");
    public string RealtimeWorkspaceText => Localize("实时控制工作台", "ۋاقىتلىق كونترول خىزمەت سۇپىسى");
    public string RefreshedNowText => Localize("刚刚刷新", "نۆۋەتتە تازارتىلدى");
    public string SignalPathText => Localize("信号链路", "سىگنال يولى");
    public string NormalText => Localize("正常", "ئادەتتىكى");
    public string AudioRouteText => Localize("音频路由", "ئۈن يۆنىلىشى");
    public string VocalProcessingText => Localize("人声处理", "بەزى بىر تەرەپ قىلىش");
    public string RouteMicrophoneText => Localize("麦克风", "مىكروفون");
    public string RouteVocalText => Localize("人声处理", "بەزى بىر تەرەپ قىلىش");
    public string RouteOutputText => Localize("输出监听", "مۇھىتنى كۈزەتكۈچى");
    public string VolumeMonitorText => Localize("音量与监听", "ئۈن ھەجمى ۋە كۈزەتكۈچى");
    public string MonitorTitle => Localize("监听", "كۈزەتكۈچى");
    public string DeviceConnectionText => Localize("设备连接状态", "ئۈسكۈنە ئۇلىنىش ھالىتى");
    public string MicrophoneText => Localize("麦克风", "مىكروفون");
    public string ConnectedStateText => Localize("已连接", "ئۇلانغان");
    public string AudioOutputText => Localize("声卡输出", "ئاۋاز تاختىسى چىقىرىش");
    public string LiveChannelText => Localize("直播通道", "جانلىق يول");
    public string SystemNoticeText => Localize("系统消息提示", "سىستېما ئۇچۇرى ئەسكەرتىشى");
    public string StableSignalText => Localize("信号稳定", "سىگنال تۇراقلىق");
    public string QuickActionsText => Localize("快捷操作", "تېز مەشغۇلات");
    public string CommonText => Localize("常用", "ئادەتتىكى");
    public string LivePreparationText => Localize("直播工作", "جانلىق خىزمەت");
    public string CheckDeviceText => Localize("检查设备", "ئۈسكۈنىنى تەكشۈر");
    public string OpenSoundSettingsText => Localize("打开声音设置", "ئاۋاز تەڭشەكلىرىنى ئاچ");
    public string ViewLogsText => Localize("查看台账", "تارازنى كۆرۈش");
    public string MembershipOverviewText => Localize("会员权益概览", "ئەزالىق ھوقۇقلىرىغا قاراش");
    public string MembershipReadyText => Localize("已解锁相关功能权限", "تېگىشلىك ئىقتىدار ھوقۇقى ئېچىلدى");
    /// <summary>
    /// Both expiry texts pass through LocalizeExpiry; with no user a default "not opened" text is
    /// shown.
    /// </summary>
    public string VipExpireDisplay => LocalizeExpiry(User?.VipExpireDisplay);
    public string SvipExpireDisplay => LocalizeExpiry(User?.SvipExpireDisplay);

    /// <summary>
    /// The partial change hooks below re-raise the composed getters that read these values, since
    /// those getters have no backing field and would otherwise not refresh.
    /// </summary>
    [ObservableProperty]
    private string _audioEngineStatus = "准备就绪";

    partial void OnAudioEngineStatusChanged(string value)
        => OnPropertyChanged(nameof(AudioEngineSummaryText));

    [ObservableProperty]
    private int _inputDeviceCount;

    partial void OnInputDeviceCountChanged(int value)
        => OnPropertyChanged(nameof(DeviceSummaryText));

    [ObservableProperty]
    private int _outputDeviceCount;

    partial void OnOutputDeviceCountChanged(int value)
        => OnPropertyChanged(nameof(DeviceSummaryText));

    /// <summary>
    /// A change notifies BackendAnnouncementText through the attribute and BackendServiceReadyText
    /// through the hook below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackendAnnouncementText))]
    private string _backendStatus = "正在连接";

    partial void OnBackendStatusChanged(string value)
        => OnPropertyChanged(nameof(BackendServiceReadyText));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackendAnnouncementText))]
    private bool _isBackendOnline;

    [ObservableProperty]
    private string _serverTime = "--";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackendAnnouncementText))]
    private string _serverVersion = "--";

    [ObservableProperty]
    private int _totalMembers;

    [ObservableProperty]
    private int _activeMembers;

    /// <summary>
    /// Stored trimmed; HasAnnouncement is set separately by LoadOnceAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackendAnnouncementText))]
    private string _announcement = "";

    [ObservableProperty]
    private bool _hasAnnouncement;

    [ObservableProperty]
    private string _systemStatusText = "正常工作";

    [ObservableProperty]
    private bool _systemOk = true;

    /// <summary>
    /// Filled by the meter timer as level times 100, so a level of 0.5 shows as 50.
    /// </summary>
    [ObservableProperty]
    private double _inputMeterValue;

    [ObservableProperty]
    private double _outputMeterValue;

    /// <summary>
    /// Starts as "-∞ dB", since FormatLevel treats 0 as silence, until the first meter tick.
    /// </summary>
    [ObservableProperty]
    private string _inputLevelText = FormatLevel(0f);

    [ObservableProperty]
    private string _outputLevelText = FormatLevel(0f);

    [ObservableProperty]
    private string _monitorStatusText = "停止";

    /// <summary>
    /// For a first visit: once any load has started, _hasLoaded is true and this returns a
    /// completed task, even while that load is still running or after it failed.
    /// </summary>
    public Task EnsureLoadedAsync()
    {
        lock (_loadGate)
        {
            if (_hasLoaded)
                return Task.CompletedTask;

            return GetOrCreateLoadTaskUnsafe();
        }
    }

    [RelayCommand]
    public Task LoadAsync()
    {
        lock (_loadGate)
            return GetOrCreateLoadTaskUnsafe();
    }

    /// <summary>
    /// Caller must hold _loadGate. LoadOnceAsync runs synchronously up to its first await, so
    /// _hasLoaded is already true when this returns.
    /// </summary>
    private Task GetOrCreateLoadTaskUnsafe()
    {
        if (_loadTask is { IsCompleted: false })
            return _loadTask;

        _loadTask = LoadOnceAsync();
        return _loadTask;
    }

    /// <summary>
    /// Order: device counts, backend query, then the local render-device self-check and finally
    /// membership notifications. A failed or throwing backend call only marks the backend offline,
    /// so the self-check still runs.
    /// </summary>
    private async Task LoadOnceAsync()
    {
        Log(_hasLoaded ? Localize("刷新本地设备和后端概览", "تەجرىبىۋىي ئۈسكۈنە ۋە ئارقا پىلاننى تازىلاپ چىقىش") : Localize("启动控制台", "كونترول ئۈستەلنى ئېچىش"));
        _hasLoaded = true;

        // Counts come from NAudio's WaveInEvent.DeviceCount and the winmm waveOutGetNumDevs call.
        InputDeviceCount = WaveInEvent.DeviceCount;
        OutputDeviceCount = WaveInterop.waveOutGetNumDevs();
        Log(Localize($"检测到 {InputDeviceCount} 个输入设备、{OutputDeviceCount} 个输出设备", $"{InputDeviceCount} دانە كىرگۈزۈش ۋە {OutputDeviceCount} دانە چىقىرىش ئۈسكۈنىسى بايقالدى"));
        BackendStatus = Localize("检查中", "تەكشۈرۈۋاتىدۇ");

        try
        {
            // The token is captured before the await so the returned user is applied only if the
            // same login is still active when the response arrives; a logout or re-login in
            // between leaves the current user untouched.
            var token = _auth.LoginToken;
            var dashboard = await _api.GetClientDashboardAsync(User?.Id, token);
            if (dashboard.Success)
            {
                IsBackendOnline = true;
                BackendStatus = Localize("连接正常", "باغلىنىش ئادەتتىكى");
                ServerTime = dashboard.ServerTime;
                // Prefixed with "V", so a server version 2.1 becomes "V2.1", which
                // BackendAnnouncementText appends to its online text.
                ServerVersion = $"V{dashboard.ServerVersion}";
                TotalMembers = dashboard.TotalMembers;
                ActiveMembers = dashboard.ActiveMembers;
                Announcement = dashboard.Announcement?.Trim() ?? string.Empty;
                // False for a null, empty or whitespace announcement.
                HasAnnouncement = !string.IsNullOrWhiteSpace(Announcement);
                if (dashboard.User != null && string.Equals(_auth.LoginToken, token, StringComparison.Ordinal))
                    _auth.UpdateUser(dashboard.User);
                Log(Localize("账号校验完成", "ھېسابات تەكشۈرۈش تامام بولدى"));
                Log(Localize($"服务端连接正常，时间 {dashboard.ServerTime}", $"مۇلازىم ئۇلاندى، ۋاقت {dashboard.ServerTime}"));
                Log(Localize($"会员概览：在线 {dashboard.ActiveMembers} / 总计 {dashboard.TotalMembers}", $"ئەزا خۇلاسىسى: توردا {dashboard.ActiveMembers} / جەمئىي {dashboard.TotalMembers}"));
            }
            else
            {
                IsBackendOnline = false;
                BackendStatus = Localize("未连接", "باغلىنالمىدى");
                Log(Localize("服务端连接失败，已保留本地功能可用", "مۇلازىم ئۇلانمىدى، يەرلىك ئىقتىدار ئىشلىتىشچان ساقلاندى"));
            }
        }
        catch
        {
            // Any exception from the request is handled like an unsuccessful response.
            IsBackendOnline = false;
            BackendStatus = Localize("未连接", "باغلىنالمىدى");
            Log(Localize("服务端连接失败，已保留本地功能可用", "مۇلازىم ئۇلانمىدى، يەرلىك ئىقتىدار ئىشلىتىشچان ساقلاندى"));
        }

        // Three named render devices are checked; having no render device at all takes precedence
        // over the named checks.
        var primaryDeviceOk = AudioDeviceHelper.RenderDeviceExists(StringTable.DouyinCableDeviceName());
        var secondaryDeviceOk = AudioDeviceHelper.RenderDeviceExists("VoiceMeeter Input");
        var neutronOk = AudioDeviceHelper.RenderDeviceExists("Neutron");

        if (!AudioDeviceHelper.HasRenderDevice())
        {
            SystemOk = false;
            SystemStatusText = Localize("网络不可用", "تور ئىشلەتكىلى بولمايدۇ");
            Log(Localize("系统自检失败：当前无网络连接", "سىستېمىنى ئۆزىنى تەكشۈرۈش مەغلۇپ بولدى: ھازىر تور ئۇلانمىغان"));
        }
        else if (!primaryDeviceOk || !secondaryDeviceOk || !neutronOk)
        {
            SystemOk = false;
            // Picks a label naming the failed checks: all three, one of the pairs, or a single
            // one. With only the Neutron device missing, every earlier branch is false and the
            // label is "Neutron". The label is the same in both languages.
            var checkItem = !primaryDeviceOk && !secondaryDeviceOk && !neutronOk
                ? "配置、构建信息和Neutron"
                : !primaryDeviceOk && !secondaryDeviceOk ? "配置和构建信息"
                : !primaryDeviceOk && !neutronOk ? "配置和Neutron"
                : !secondaryDeviceOk && !neutronOk ? "构建信息和Neutron"
                : !primaryDeviceOk ? "配置"
                : !secondaryDeviceOk ? "构建信息"
                : "Neutron";
            SystemStatusText = Localize($"{checkItem}异常", $"{checkItem} تەكشۈرۈش ئۆتمىدى");
            Log(Localize($"系统自检失败：{checkItem}检查未通过", $"سىستېما ئۆزىنى تەكشۈرۈش مەغلۇپ بولدى: {checkItem} تەكشۈرۈش ئۆتمىدى"));
        }
        else
        {
            SystemOk = true;
            SystemStatusText = Localize("正常工作", "نورمال ئىشلەۋاتىدۇ");
        }

        // Re-raised because UpdateUser may have replaced the user behind these properties.
        NotifyMembershipProperties();
    }

    /// <summary>
    /// Public so code outside a load can refresh the user-dependent text after changing the user.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(Greeting));
        OnPropertyChanged(nameof(ServerTime));
        OnPropertyChanged(nameof(VipExpireDisplay));
        OnPropertyChanged(nameof(SvipExpireDisplay));
    }

    [RelayCommand]
    private void GoDouyin()
    {
        // Each navigation command passes one fixed page key.
        _navigateAction("VideoAudioChange");
    }

    [RelayCommand]
    private void GoVideoLive()
    {
        _navigateAction("LiveController");
    }

    [RelayCommand]
    private void GoVip()
    {
        _navigateAction("VipCenter");
    }

    [RelayCommand]
    private void GoVideoProc()
    {
        _navigateAction("VideoProcess");
    }

    [RelayCommand]
    private void GoSettings()
    {
        _navigateAction("Settings");
    }

    [RelayCommand]
    private void SwitchLanguage()
    {
        // Hands the toggled language to LanguageSwitchService with the settings; this instance's
        // own _isUyghur changes only when ApplyLanguage(bool) is called.
        var next = LanguageSwitchService.ToggleLanguage(_settings.Settings.Language);
        LanguageSwitchService.ApplyLanguage(_settings, next);
    }

    [RelayCommand]
    private void OpenWindowsSoundSettings()
    {
        try
        {
            // UseShellExecute lets the shell resolve the ms-settings: URI; without it
            // Process.Start would look for an executable of that name. Failures are logged rather
            // than thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "ms-settings:sound",
                Arguments = "",
                UseShellExecute = true
            });
            Log(Localize("已打开 Windows 声音设置", "Windows ئاۋاز تەڭشەكلىرى ئېچىلدى"));
        }
        catch (Exception ex)
        {
            Log(Localize($"打开声音设置失败：{ex.Message}", $"ئاۋاز تەڭشەكلىرىنى ئېچىش مەغلۇپ بولدى: {ex.Message}"));
        }
    }

    [RelayCommand]
    private void ClearLogs() => Application.Current.Dispatcher.Invoke(() => Logs.Clear());

    /// <summary>
    /// Both texts are always built; the choice is made at call time, so results follow later
    /// language switches.
    /// </summary>
    private string Localize(string zh, string ug)
        => _isUyghur ? ug : zh;

    /// <summary>
    /// Returns early when the language is unchanged. BackendStatus is read before _isUyghur flips
    /// so it can be matched against both texts of each pair; a Chinese connected status becomes its
    /// Uyghur partner. An empty property name tells WPF bindings that every property changed,
    /// refreshing all computed text and layout values at once.
    /// </summary>
    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur)
            return;

        var backendStatus = BackendStatus;
        _isUyghur = isUyghur;
        foreach (var (zh, ug) in BackendStatusTexts)
        {
            if (backendStatus == zh || backendStatus == ug)
                BackendStatus = Localize(zh, ug);
        }
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Converts an amplitude to decibels. Levels up to 0.001 show as "-∞ dB"; 0.5 gives 20 ×
    /// log10(0.5) ≈ -6.02, shown as "-6.0 dB"; anything above 1 clamps to "0.0 dB".
    /// </summary>
    private static string FormatLevel(float level)
    {
        if (level <= 0.001f) return "-∞ dB";
        var db = Math.Clamp(20d * Math.Log10(level), -60d, 0d);
        return $"{db:0.0} dB";
    }

    /// <summary>
    /// Chinese mode passes the text through. Uyghur mode swaps known Chinese fragments in order;
    /// the day marker gains a leading space, so "剩余30天" becomes "قالغان30 كۈن". Fragments outside
    /// the list stay Chinese.
    /// </summary>
    private string LocalizeExpiry(string? text)
    {
        if (!_isUyghur)
            return text ?? "未开通";

        if (string.IsNullOrWhiteSpace(text))
            return "ئېچىلمىغان";

        return text.Replace("未开通", "ئېچىلمىغان")
            .Replace("永久", "مەڭگۈلۈك")
            .Replace("已过期", "ۋاقتى ئۆتكەن")
            .Replace("剩余", "قالغان")
            .Replace("天", " كۈن")
            .Replace("到期", "ۋاقتى توشىدۇ");
    }

    /// <summary>
    /// Newest entries go first, and the oldest are dropped beyond 100. Invoke blocks the caller
    /// until the entry is added.
    /// </summary>
    private void Log(string message)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            Logs.Insert(0, new LogEntry($"[{DateTime.Now:HH:mm:ss}] {message}"));
            while (Logs.Count > 100)
                Logs.RemoveAt(Logs.Count - 1);
        });
    }

    private readonly ObservableCollection<LogEntry> _logs = new();
    public ObservableCollection<LogEntry> Logs => _logs;

    /// <summary>
    /// Wraps LoadAsync so the generated command awaits the shared load task.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on thread-pool threads, so property changes are
    /// marshalled to the dispatcher. The one-second timer blocks on Invoke and only re-raises the
    /// clock-dependent properties.
    /// </summary>
    private void InitializeTimers()
    {
        _refreshTimer = new System.Timers.Timer(1000) { AutoReset = true };
        _refreshTimer.Elapsed += (_, _) => Application.Current.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(ServerTime));
            OnPropertyChanged(nameof(Greeting));
        });
        _refreshTimer.Start();

        // Ticks every 120 ms, about eight times a second. The engine snapshot is read on the timer
        // thread, and BeginInvoke queues the update without blocking. The null-conditional skips
        // ticks when there is no Application, and errors from queuing are swallowed.
        _meterTimer = new System.Timers.Timer(120) { AutoReset = true };
        _meterTimer.Elapsed += (_, _) =>
        {
            var engine = AudioEngineProvider.Instance.GetSnapshot();
            try
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    InputMeterValue = engine.InputLevel * 100;
                    // Output values are forced to zero while the engine is stopped; input is shown
                    // either way.
                    OutputMeterValue = engine.IsRunning ? engine.OutputLevel * 100 : 0;
                    InputLevelText = FormatLevel(engine.InputLevel);
                    OutputLevelText = FormatLevel(engine.IsRunning ? engine.OutputLevel : 0);
                    MonitorStatusText = engine.IsRunning ? Localize("正常工作", "نورمال ئىشلەۋاتىدۇ") : Localize("停止", "توختىتىلدى");
                    // Mirrors the monitor text, which through the change hook also refreshes
                    // AudioEngineSummaryText and replaces the constructor's initial status on the
                    // first tick.
                    AudioEngineStatus = MonitorStatusText;
                });
            }
            catch { }
        };
        _meterTimer.Start();
    }

    /// <summary>
    /// Stops and disposes both timers; nulling the fields makes a repeated Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        _refreshTimer?.Stop();
        _refreshTimer?.Dispose();
        _refreshTimer = null;

        _meterTimer?.Stop();
        _meterTimer?.Dispose();
        _meterTimer = null;
    }
}
