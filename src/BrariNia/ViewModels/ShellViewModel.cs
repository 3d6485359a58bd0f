/*
 * Drives the main window shell: it builds the navigation list, owns one view model per page and
 * swaps CurrentPage when Navigate runs, and turns the saved language (Chinese or Uyghur, through L
 * and the _uyghur flag) and theme into bindable text, fonts and mirrored layout values. It also
 * resolves and caches avatar images, runs the update check, download and install flow, and polls
 * the session on a timer to stop licensed features or log out. The timer fires on a thread-pool
 * thread, so all dialog and binding work from the poll is marshalled to the UI thread with
 * Dispatcher.Invoke. The constructor must create the nav items and page view models before its
 * first Navigate call, and Dispose unsubscribes from the auth service and stops both timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariNia.Models;
using BrariNia.Services;
using BrariNia.Views;

namespace BrariNia.ViewModels;

/// <summary>
/// 主壳 ViewModel：管理侧边栏导航、顶部栏、页面切换。
/// </summary>
public partial class ShellViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Poll interval in milliseconds (one minute) used after the session check returns
    /// SessionCodeValid.
    /// </summary>
    private const double RemoteRefreshIntervalMs = 60000d;
    /// <summary>
    /// Poll interval used while the session is valid but has no access. At 5 seconds, a renewal
    /// made elsewhere is picked up within about that time.
    /// </summary>
    private const double NoAccessRefreshIntervalMs = 5000d;
    /// <summary>
    /// Poll interval used after a connection or server error. The session is kept and the check is
    /// retried every 15 seconds.
    /// </summary>
    private const double ConnectionRetryIntervalMs = 15000d;

    /// <summary>
    /// One shared client for every avatar download, with an 8 second timeout. A timeout throws, and
    /// LoadAvatarImage catches it and returns the default avatar.
    /// </summary>
    private static readonly HttpClient AvatarHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Process-wide image cache keyed by avatar URL, compared case-insensitively. Nothing in this
    /// class removes entries, and GetOrAdd stores whatever the factory returns. A URL that failed
    /// once therefore keeps the default image for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource?> AvatarImageCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once when the type is first used. It is frozen, so every view and thread can share it.
    /// </summary>
    private static readonly ImageSource DefaultAvatarImage = CreateDefaultAvatarImage();
    private readonly AuthService _auth;
    private readonly SettingsService _settings;
    private readonly ApiService _api;
    private readonly UpdateService _update;
    /// <summary>
    /// Not readonly because ApplyLanguage flips it at runtime. Every L call and every layout
    /// property reads it on each get.
    /// </summary>
    private bool _uyghur;
    /// <summary>
    /// True for the monitor-only login. In this mode Navigate forces the Dashboard, most commands
    /// show ShowAdminOnlyNotice instead, and no auth poll timer or membership check is started.
    /// </summary>
    private readonly bool _viewOnly;
    /// <summary>
    /// Invoked by GoToLogin. It may be null, and the call is then a no-op.
    /// </summary>
    private readonly Action? _returnToLogin;

    // 页面
    private readonly DashboardViewModel _dashboardVm;
    private readonly DouyinAudioViewModel _douyinAudioVm;
    private readonly DouyinVideoDownloadViewModel _douyinVideoVm;
    private readonly VideoLiveViewModel _videoLiveVm;
    private readonly VideoProcessViewModel _videoProcessVm;
    private readonly CameraAssistantViewModel _cameraAssistantVm;
    private readonly EnvironmentCheckViewModel _environmentCheckVm;
    /// <summary>
    /// Created lazily by GetCameraAssistantView the first time the camera page is opened. Until
    /// then it is null, which is why every use is null-conditional.
    /// </summary>
    private CameraAssistantView? _cameraAssistantView;
    private readonly AccountViewModel _accountVm;
    private readonly VipCenterViewModel _vipVm;
    private readonly SettingsPageViewModel _settingsVm;

    /// <summary>
    /// Set only by CheckForUpdateAsync when an update is found. DownloadAndInstallUpdateAsync and
    /// StartUpdateFromBannerAsync do nothing while it is null.
    /// </summary>
    private UpdateInfo? _latestUpdateInfo;
    /// <summary>
    /// Reentrancy guard so that a second update check started while one is pending returns at once.
    /// </summary>
    private bool _isCheckingUpdate;
    /// <summary>
    /// Its Elapsed event is raised on a thread-pool thread, so CheckMembershipAsync uses the
    /// dispatcher for all UI work.
    /// </summary>
    private System.Timers.Timer? _authMonitorTimer;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so UpdateTrialCountdown can set bound properties
    /// directly.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _trialTimer;
    /// <summary>
    /// Keeps the expiring-soon warning to a single showing. It is cleared only when access is
    /// regained.
    /// </summary>
    private bool _expiryNoticeShown;
    /// <summary>
    /// Keeps the access-lost warning to a single showing. It is cleared on every valid session
    /// check.
    /// </summary>
    private bool _accessLossNoticeShown;
    /// <summary>
    /// Stops a timer tick from starting a second membership check while the previous one is still
    /// awaiting the server.
    /// </summary>
    private bool _membershipCheckBusy;
    /// <summary>
    /// Set by Dispose. Late timer ticks and auth events check it and return without touching the
    /// bindings.
    /// </summary>
    private bool _disposed;

    public User? CurrentUser => _auth.CurrentUser;
    /// <summary>
    /// In view-only mode this is a fixed localized label. Otherwise it is the current user's name,
    /// or a fixed guest string when there is no user.
    /// </summary>
    public string Username => _viewOnly
        ? L("通知系统", "خەۋەرئەسكەرتىش") : CurrentUser?.Username ?? "访客";
    /// <summary>
    /// Upper-cased first character of Username, or "?" when the name is empty. In view-only mode it
    /// comes from the fixed label.
    /// </summary>
    public string UserInitial => Username.Length > 0 ? Username[0].ToString().ToUpper() : "?";
    public string? AvatarUrl => ResolveAvatarUrl(CurrentUser?.Avatar);
    /// <summary>
    /// AvatarUrl is null only when the trimmed raw value is blank, so this is true whenever the
    /// user has a non-blank Avatar value.
    /// </summary>
    public bool HasAvatar => !string.IsNullOrWhiteSpace(CurrentUser?.Avatar) || !string.IsNullOrWhiteSpace(AvatarUrl);
    /// <summary>
    /// Every get goes through LoadAvatarImage. After the first load, the cache makes this a
    /// dictionary lookup. The first get for a new remote URL downloads the file synchronously on
    /// the calling thread.
    /// </summary>
    public ImageSource? AvatarImageSource => LoadAvatarImage(AvatarUrl);
    public string AppVersion => UpdateService.CurrentVersion;
    /// <summary>
    /// Depends on the language, so ApplyLanguage raises its change notification explicitly.
    /// </summary>
    public string BrandSubtitle =>
        L("示例工作室", "ئۈلگە ستۇدىيە") + " · DRADEREX" + AppVersion;

    /// <summary>
    /// The Uyghur mode uses separate regular and bold fonts. The Chinese mode uses one font for the
    /// regular, bold and menu families.
    /// </summary>
    public FontFamily ShellFontFamily =>
        _uyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;

    public FontFamily ShellBoldFontFamily =>
        _uyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;

    public FontFamily ShellMenuFontFamily =>
        _uyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;

    /// <summary>
    /// Exposed as a string so XAML can bind FlowDirection to it. The Uyghur mode lays the shell out
    /// right to left.
    /// </summary>
    public string ShellFlowDirection => _uyghur ? "RightToLeft" : "LeftToRight";

    /// <summary>
    /// The Uyghur mode uses Ideal formatting, Animated hinting and Auto rendering. The Chinese mode
    /// uses Display, Fixed and ClearType, the next two properties following the same switch.
    /// </summary>
    public TextFormattingMode ShellTextFormattingMode =>
        _uyghur ? TextFormattingMode.Ideal : TextFormattingMode.Display;

    public TextHintingMode ShellTextHintingMode =>
        _uyghur ? TextHintingMode.Animated : TextHintingMode.Fixed;

    public TextRenderingMode ShellTextRenderingMode =>
        _uyghur ? TextRenderingMode.Auto : TextRenderingMode.ClearType;

    /// <summary>
    /// The horizontal padding values (8 and 10) swap sides in right-to-left mode, so the sidebar
    /// keeps the same inner spacing when mirrored.
    /// </summary>
    public Thickness ShellSidebarPadding =>
        _uyghur ? new Thickness(8, 56, 10, 20) : new Thickness(10, 56, 8, 20);

    /// <summary>
    /// The 16 px gap between sidebar and content moves to the right edge when the layout is
    /// mirrored.
    /// </summary>
    public Thickness ShellContentMargin =>
        _uyghur ? new Thickness(0, 0, 16, 0) : new Thickness(16, 0, 0, 0);

    /// <summary>
    /// The active-item rail sits on the right in Uyghur mode and on the left in Chinese mode,
    /// matching the mirrored sidebar.
    /// </summary>
    public HorizontalAlignment NavActiveRailAlignment =>
        _uyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    public string UserRoleText => _viewOnly
        ? L("监控视图", "كۆزەتكۈچ كۆرۈنۈشى") : L("演示账号", "نامايىش ھېسابى");
    public string RemainingTimeTitle => L("剩余时间", "قېلىش ۋاقتى");
    public string DouyinVipLabel => L("抖音VIP", "دويىن VIP");
    public string VideoSvipLabel => L("视频号SVIP", "سىپ ۋىدېئو SVIP");
    public string VideoProcessLabel => L("视频处理", "سىپ پىششىقلاش");
    public bool IsViewOnly => _viewOnly;
    public string LoginAccountText => L("登录账号", "ھېساب تىزىملاش");
    public string LoginButtonText => L("去登录", "تىزىمغا كىرىش");
    /// <summary>
    /// In view-only mode the renew button reads as a login button. Its command, OpenRenewModal,
    /// still shows the admin-only notice in that mode.
    /// </summary>
    public string RenewButtonText => _viewOnly
        ? L("去登录", "تىزىمغا كىرىش")
        : L("续费会员", "ئەزالىقنى سۇنۇش");
    public string SystemSettingsText => L("系统设置", "سىستېما تەڭشەكلىرى");
    public string AccountCenterText => L("账号中心", "ھېسابات مەركىزى");
    public string SettingsTitle => L("系统设置", "سىستېما تەڭشەكلىرى");
    /// <summary>
    /// The settings title and its close button swap sides between the two languages, keeping the
    /// close button at the opposite edge of the title.
    /// </summary>
    public HorizontalAlignment SettingsTitleAlignment =>
        _uyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public HorizontalAlignment SettingsCloseAlignment =>
        _uyghur ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    public string LogoutText => L("退出登录", "تىزىمدىن چىق");
    public int MonitorColumn => 1;
    public string WorkspaceCaption => L("工作台", "خىزمەت ئورنى");
    public string SystemCaption => L("系统菜单", "سىستېما تىزىملىكى");
    public string AccountCenterActionText => L("账号中心", "ھېساب مەركىزى");
    public string ConnectedText => L("已连接", "ئۇلاندى");
    public string MonitorTitle => L("音频监控", "ئاۋاز كۆزەتكۈچ");
    public string MonitorSubtitle => "实时音量与设备状态";
    public string InputLevelText => L("输入音量", "كىرىش دەرىجىسى");
    public string OutputLevelText => L("输出音量", "چىقىش دەرىجىسى");
    public string MicrophoneText => L("麦克风", "مىكروفون");
    public string DeviceConnectionText => L("设备连接", "ئۈسكۈنە ئۇلىنىشى");
    public string ConnectedStateText => L("已连接", "ئۇلاندى");
    public string AudioOutputText => L("音频输出", "ئاۋاز چىقىرىش");
    public string LiveChannelText => L("直播通道", "جانلى يېتەكچى");
    public string SystemNoticeText => L("系统通知", "سىستېما ئۇقتۇرۇشى");
    public string ReadyNoticeText => L("一切就绪", "ھەممىسى تەييار");
    public string OpenAudioSettingsText => L("前往音频设置", "ئاۋاز تەڭشىكىنى ئېچىش");
    /// <summary>
    /// The button shows the target language rather than the current one: "UY" while in Chinese and
    /// a Chinese label while in Uyghur.
    /// </summary>
    public string LanguageButtonText => L("UY", "中");
    public string LanguageTooltip => L("切换为维吾尔语", "ئۇيغۇر تىلىغا ئالماشتۇرۇش");
    public string RefreshText => L("刷新", "يېڭىلاش");

    /// <summary>
    /// Read from the saved settings on every get. ToggleTheme raises its change, and the changes of
    /// the icon and tooltip that depend on it.
    /// </summary>
    public bool IsDarkTheme => ThemeService.IsDark(_settings.Settings.Theme);

    public string ThemeButtonIcon => IsDarkTheme
        ? "\uE708"
        : "\uE706";

    public string ThemeTooltip => IsDarkTheme
        ? L("切换为浅色主题", "ئاچ تېما بويىچە ئالماشتۇرۇش")
        : L("切换为暗黑主题", "قاراڭغۇ تېما بويىچە ئالماشتۇرۇش");

    public string BuyText => L("购买会员", "ئەزالىق سېتىۋېلىش");
    public string UpgradeText => L("续费升级", "ئەزالىقنى سۇنۇش");

    /// <summary>
    /// Formatted by FormatSimpleRemaining. A missing user or a missing expiry gives the "not
    /// opened" text.
    /// </summary>
    public string VipRemainingText => FormatSimpleRemaining(CurrentUser?.VipExpireTime);
    public string SvipRemainingText => FormatSimpleRemaining(CurrentUser?.SvipExpireTime);
    /// <summary>
    /// The property pattern only matches a non-null count, so a count of 0 still shows as a number.
    /// Only a null count, or no user, shows the not-opened text.
    /// </summary>
    public string VideoDayPassRemainingText => CurrentUser?.VideoDayPassDownloadsRemaining is { } remain
        ? (_uyghur ? $" {remain} قېتىم" : $" {remain} 次")
        : (_uyghur ? "ئېچىلمىغان" : "未开通");
    /// <summary>
    /// Both state texts are recomputed on every get. Code that changes the user or the language
    /// must raise their change notifications, as NotifyMembershipRelatedProperties does.
    /// </summary>
    public string AccessStateText => ResolveAccessStateText();
    public string AccessStateDetailText => ResolveAccessStateDetailText();

    /// <summary>
    /// Picks the string for the current _uyghur value. A property built on it only updates on
    /// screen when its change is raised, which ApplyLanguage does for all properties at once.
    /// </summary>
    private string L(string chinese, string uyghur)
    {
        return _uyghur ? uyghur : chinese;
    }

    /// <summary>
    /// Turns a stored avatar value into a full URL. Blank gives null, an absolute http or https
    /// value is returned unchanged, and anything else is joined onto the backend base. For example,
    /// with base B, both "a/x.png" and "/a/x.png" give "B/a/x.png".
    /// </summary>
    private string? ResolveAvatarUrl(string? avatarPath)
    {
        var value = avatarPath?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        // Trailing slashes are trimmed from the base, so the join below never produces a double
        // slash.
        var baseUrl = _settings.Settings.BackendBase.TrimEnd('/');
        if (!value.StartsWith("/"))
        {
            return $"{baseUrl}/{value}";
        }

        return $"{baseUrl}{value}";
    }

    /// <summary>
    /// Static and internal so other views can share the same cache and default image. Any exception
    /// in the factory, including a failed download or decode, is caught and the default image is
    /// stored for that URL.
    /// </summary>
    internal static ImageSource? LoadAvatarImage(string? avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl))
        {
            return DefaultAvatarImage;
        }

        // The factory is static and captures nothing. Under contention, ConcurrentDictionary may
        // run it more than once for the same key but keeps a single stored value.
        return AvatarImageCache.GetOrAdd(avatarUrl, static url =>
        {
            try
            {
                var localPath = EnsureCachedAvatarFile(url);
                return string.IsNullOrWhiteSpace(localPath)
                    ? DefaultAvatarImage
                    : CreateAvatarBitmap(localPath);
            }
            catch
            {
                return DefaultAvatarImage;
            }
        });
    }

    /// <summary>
    /// Returns a local file path for the image, or null. An existing local path is accepted
    /// directly. Otherwise the value must be an absolute http or https URI, and anything else
    /// returns null so that the caller uses the default image.
    /// </summary>
    private static string? EnsureCachedAvatarFile(string avatarUrl)
    {
        if (File.Exists(avatarUrl))
        {
            return Path.GetFullPath(avatarUrl);
        }

        if (!Uri.TryCreate(avatarUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        // Download cache under the roaming application data folder. CreateDirectory does nothing
        // when the folder already exists.
        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrariNia",
            "avatar-cache");
        Directory.CreateDirectory(cacheDir);

        // The extension is taken from the URI path only, so a query string does not affect it. An
        // empty extension, or one longer than 8 characters, falls back to ".jpg".
        var ext = Path.GetExtension(uri.AbsolutePath);
        if (string.IsNullOrWhiteSpace(ext) || ext.Length > 8)
        {
            ext = ".jpg";
        }

        // The file name is the lowercase hex SHA-256 of the URL's UTF-8 bytes (64 characters) plus
        // the extension. The same URL maps to the same file across runs, and no path characters
        // from the URL reach the file system.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(avatarUrl))).ToLowerInvariant() + ext;
        var filePath = Path.Combine(cacheDir, name);
        // A zero-length file counts as missing and is downloaded again, so an empty file left by
        // an earlier write is replaced.
        if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            return filePath;
        }

        // This blocks the calling thread until the download finishes or times out. A non-success
        // HTTP status makes GetByteArrayAsync throw, and LoadAvatarImage catches it before any
        // file is written.
        var bytes = AvatarHttpClient.GetByteArrayAsync(uri).GetAwaiter().GetResult();
        File.WriteAllBytes(filePath, bytes);
        return filePath;
    }

    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the file is not held open. IgnoreImageCache
    /// makes WPF re-read it from disk. DecodePixelWidth of 96 decodes a scaled copy with the aspect
    /// ratio kept. Freezing lets the static cache hand the bitmap to any thread.
    /// </summary>
    private static ImageSource? CreateAvatarBitmap(string localPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            {
                return DefaultAvatarImage;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.DecodePixelWidth = 96;
            bitmap.UriSource = new Uri(localPath, UriKind.Absolute);
            bitmap.EndInit();
            if (bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }

            return bitmap;
        }
        catch
        {
            return DefaultAvatarImage;
        }
    }

    /// <summary>
    /// Draws a 32 by 32 vector placeholder: a light circle for the background, a small grey circle
    /// for the head and a rounded grey rectangle for the body. It is frozen so that it can be
    /// shared like the cached bitmaps.
    /// </summary>
    private static ImageSource CreateDefaultAvatarImage()
    {
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            null,
            new EllipseGeometry(new System.Windows.Point(16, 16), 16, 16)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            null,
            new EllipseGeometry(new System.Windows.Point(16, 12), 4.5, 4.5)));
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            null,
            new RectangleGeometry(new Rect(8.5, 18, 15, 8.5), 4, 4)));

        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Shared warning for every action that view-only mode blocks: account, settings, renewal and
    /// navigation away from the Dashboard.
    /// </summary>
    private void ShowAdminOnlyNotice()
    {
        AlertDialog.Show(
            L("设备管理", "ئۈسكۈنە باشقۇرۇش"),
            L(
                "登录详情设备绑定列表仅管理员可维护。请在管理端后台在线设计快捷页面。",
                "ئۈسكۈنە باغلاش تىزىملىكىنى پەقەت باشقۇرغۇچى بىر تەرەپ قىلالايدۇ. باشقۇرۇش ئارقا سۇپىسىدا تېز بەت ئۇلاقتا لايىھىگە چۈشۈرۈڭ."),
            AlertDialog.AlertKind.Warning);
    }

    /// <summary>
    /// Turns an expiry timestamp into a short remaining-time text. Replacing the space with 'T'
    /// lets "date time" text parse in ISO form. Unparsable text is treated like no expiry. For 2
    /// days 5 hours left the result is "2天5时"; for 3 hours 20 minutes it is "3时20分".
    /// </summary>
    internal string FormatSimpleRemaining(string? expireText)
    {
        if (string.IsNullOrWhiteSpace(expireText))
        {
            return _uyghur ? "ئېچىلمىغان" : "未开通";
        }

        if (!DateTime.TryParse(expireText.Replace(' ', 'T'), out var expireAt))
        {
            return _uyghur ? "ئېچىلمىغان" : "未开通";
        }

        // Measured against local DateTime.Now, so the parsed expiry is compared as local time.
        var diff = expireAt - DateTime.Now;
        if (diff.TotalSeconds <= 0)
        {
            return _uyghur ? "قۇر تۈگىدى" : "期限已到";
        }

        // Whole days come from the floored TotalDays, while diff.Hours is only the 0–23 hour
        // component. With 50 hours left this gives 2 days and 2 hours.
        var days = Math.Max(0, (int)Math.Floor(diff.TotalDays));
        var hours = Math.Max(0, diff.Hours);
        if (days > 0)
        {
            return _uyghur ? $"{days} كۈن {hours} سائەت" : $"{days}天{hours}时";
        }

        // The minutes are floored at 1, so 40 seconds left shows as "0时1分" rather than zero
        // minutes.
        var minutes = Math.Max(1, diff.Minutes);
        return _uyghur ? $"{hours} سائەت {minutes} مىنۇت" : $"{hours}时{minutes}分";
    }

    /// <summary>
    /// The checks run in a fixed priority and the first match wins: view-only, no user, status
    /// "expired", trial, SVIP, VIP, video day pass, no membership history (pending), then expired.
    /// For example, a user with both an active trial and SVIP shows the trial text.
    /// </summary>
    private string ResolveAccessStateText()
    {
        if (_viewOnly)
        {
            return L("监控视图", "كۆزەتكۈچ كۆرۈنۈشى");
        }

        var user = CurrentUser;
        if (user is null)
        {
            return L("待接入", "تۇتاشتۇرۇش كۈتۈۋاتىدۇ");
        }

        if (string.Equals(user.Status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return L("授权到期", "ھوقۇق مۇددىتى ئۆتتى");
        }

        if (user.IsTrialActive)
        {
            return L("试用授权", "سىناق ھوقۇقى");
        }

        if (user.IsSvipActive)
        {
            return L("SVIP授权", "SVIP ھوقۇقى");
        }

        if (user.IsVipActive)
        {
            return L("VIP授权", "VIP ھوقۇقى");
        }

        if (user.IsVideoDayPassActive)
        {
            return L("视频下载卡次", "سىپ چۈشۈرۈش كارتا قېتىمى");
        }

        if (!AuthService.HasMembershipHistory(user))
        {
            return L("待接入", "تۇتاشتۇرۇش كۈتۈۋاتىدۇ");
        }

        return L("已到期", "مۇددىتى ئۆتتى");
    }

    /// <summary>
    /// Uses the same order as ResolveAccessStateText, so the headline and its detail always
    /// describe the same state. The trial branch reads TrialCountdownText, which the one-second
    /// timer keeps current.
    /// </summary>
    private string ResolveAccessStateDetailText()
    {
        if (_viewOnly)
        {
            return L(
                "当前为监控系统登录，不影响真实授权状态。",
                "بۇ يەردە كۆزەتكۈچ سىستېمىسى تىزىمى بولۇپ، ھەقىقىي ھوقۇق ھالىتىگە تەسىر يەتكۈزمەيدۇ.");
        }

        var user = CurrentUser;
        if (user is null)
        {
            return L(
                "请先登录账号或连接授权系统。",
                "ئاۋال ھېسابقا تىزىمدىن ئۆتۈڭ ياكى ھوقۇق سىستېمىسىغا ئۇلاڭ.");
        }

        if (string.Equals(user.Status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return L(
                "当前账号授权已到期，请续费后继续使用。",
                "نۆۋەتتىكى ھېسابنىڭ ھوقۇق مۇددىتى ئۆتتى، داۋاملاشتۇرۇش ئۈچۈن سۈرۈم سېلىڭ.");
        }

        if (user.IsTrialActive)
        {
            return L(
                "剩余 " + TrialCountdownText,
                "قالغان ۋاقىت " + TrialCountdownText);
        }

        if (user.IsSvipActive)
        {
            return L(
                "剩余 " + SvipRemainingText,
                "قالغان ۋاقىت " + SvipRemainingText);
        }

        if (user.IsVipActive)
        {
            return L(
                "剩余 " + VipRemainingText,
                "قالغان ۋاقىت " + VipRemainingText);
        }

        if (user.IsVideoDayPassActive)
        {
            // A null remaining count is shown as 0 here, unlike VideoDayPassRemainingText, which
            // shows the not-opened text for null.
            return L(
                $"视频下载卡次 剩余{user.VideoDayPassDownloadsRemaining ?? 0}次",
                $"سىپ چۈشۈرۈش كارتا قېتىمى قالغان {user.VideoDayPassDownloadsRemaining ?? 0} قېتىم");
        }

        if (!AuthService.HasMembershipHistory(user))
        {
            return L(
                "当前账号尚未开通授权。",
                "نۆۋەتتىكى ھېسابتا ھوقۇق تېخى ئېچىلمىدى.");
        }

        return L("当前账号授权已到期。", "نۆۋەتتىكى ھېسابنىڭ ھوقۇق مۇددىتى ئۆتتى.");
    }

    public bool IsTrialUser => CurrentUser?.IsTrialActive == true;

    // ---- 账号菜单（独立弹层） ----

    /// <summary>账号弹窗内容。</summary>
    public object AccountModalContent => _accountVm;

    /// <summary>系统设置弹窗内容。</summary>
    public object SettingsModalContent => _settingsVm;

    // ---- 试用倒计时 ----
    private void UpdateTrialCountdown()
    {
        // Reads TrialRemaining on every tick. A null or non-positive value means the trial has
        // ended: the ended text is set, the timer stops, and IsTrialUser is raised so the
        // trial-only parts of the UI update.
        var remaining = CurrentUser?.TrialRemaining;
        if (remaining == null || remaining.Value.TotalSeconds <= 0)
        {
            TrialCountdownText = _uyghur ? "سىناق مۇددىتى ئاخىرلاشتى" : "试用期已结束";
            OnPropertyChanged(nameof(AccessStateDetailText));
            _trialTimer?.Stop();
            OnPropertyChanged(nameof(IsTrialUser));
            return;
        }

        // From one hour up, the text shows whole total hours and the minutes component (26h 5m
        // gives "26时5分"). Below one hour it shows minutes and seconds (14m 9s gives "14分9秒").
        TrialCountdownText = remaining.Value.TotalHours >= 1
            ? (_uyghur
                ? $"{(int)remaining.Value.TotalHours} سائەت {remaining.Value.Minutes} مىنۇت"
                : $"{(int)remaining.Value.TotalHours}时{remaining.Value.Minutes}分")
            : (_uyghur
                ? $"{remaining.Value.Minutes} مىنۇت {remaining.Value.Seconds} سېكۇنت"
                : $"{remaining.Value.Minutes}分{remaining.Value.Seconds}秒");
        // The generated TrialCountdownText setter raises only its own change. The detail text
        // embeds it, so its change is raised here as well.
        OnPropertyChanged(nameof(AccessStateDetailText));
    }

    private void StartTrialCountdown()
    {
        // Does nothing unless the current user's trial is active. It is called from the
        // constructor.
        if (!IsTrialUser) return;

        // Runs one update immediately so the countdown text is filled before the first one-second
        // tick.
        UpdateTrialCountdown();
        // Any previous timer is stopped before the field is replaced, so two timers never tick
        // into the same text.
        _trialTimer?.Stop();
        _trialTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _trialTimer.Tick += OnTrialCountdownTick;
        _trialTimer.Start();
    }

    private void OnTrialCountdownTick(object? sender, EventArgs e)
    {
        UpdateTrialCountdown();
    }

    /// <summary>
    /// Replaced with a new list by ApplyLanguage. Bindings pick up the new list through the
    /// OnPropertyChanged(string.Empty) call made at the end of that method.
    /// </summary>
    public List<NavItem> NavItems { get; private set; } = [];

    /// <summary>
    /// Grouping depends only on position: the first six items form the workspace group and the rest
    /// form the system group. Reordering or inserting items in BuildNavItems therefore moves items
    /// between groups.
    /// </summary>
    public IEnumerable<NavItem> WorkspaceNavItems => NavItems.Take(6);

    public IEnumerable<NavItem> SystemNavItems => NavItems.Skip(6);

    /// <summary>
    /// Labels are resolved through L when the list is built, which is why ApplyLanguage rebuilds
    /// it. The ids come from Tag and do not change with language, so the active item can be found
    /// again afterwards. The fourth argument is true only for LiveController.
    /// </summary>
    private List<NavItem> BuildNavItems() =>
    [
        new(Tag("Dashboard"), "ic_audio.svg", L("监控中心", "كۆزەتكۈچ مەركىزى"), false, null, 1d),
        new(Tag("VideoAudioChange"), "mv_change.svg", L("音视频变更", "ئاۋاز سىن ئۆزگەرتىش"), false, null, 1d),
        new(Tag("LiveController"), "video_live.svg", L("视频推流", "سىپ ئىتتىرىش"), true, null, 1d),
        new(Tag("VideoDownload"), "ic_video.svg", L("视频下载", "سىپ چۈشۈرۈش"), false, null, 1d),
        new(Tag("CameraAssistant"), "camera_zhushou.svg", L("摄像头助手", "كامېرا ياردەمچىسى"), false, null, 1d),
        new(Tag("VipCenter"), "ic_renew.svg", L("会员中心", "ئەزالىق مەركىزى"), false, null, 1d),
        new(Tag("EnvironmentCheck"), "ic_package_monitor.svg", L("环境自检", "مۇھىت تەكشۈرۈش"), false, null, 1d)
    ];

    /// <summary>
    /// The [ObservableProperty] fields below get generated public properties with change
    /// notification. CurrentPage holds a page view model, except for the camera page, where it
    /// holds the view instance.
    /// </summary>
    [ObservableProperty]
    private object? _currentPage;

    [ObservableProperty]
    private string _activeNavId = Tag("Dashboard");

    [ObservableProperty]
    private NavItem? _activeNavItem;

    /// <summary>页内账号弹窗开关。</summary>
    [ObservableProperty]
    private bool _isAccountModalOpen;

    [ObservableProperty]
    private bool _isSettingsModalOpen;

    /// <summary>顶栏账号下拉菜单。</summary>
    [ObservableProperty]
    private bool _isAccountMenuOpen;

    /// <summary>页内续费弹窗开关。</summary>
    [ObservableProperty]
    private bool _isRenewModalOpen;

    /// <summary>
    /// The update fields are filled by CheckForUpdateAsync and DownloadAndInstallUpdateAsync for a
    /// banner and a progress display.
    /// </summary>
    [ObservableProperty]
    private bool _hasUpdate;

    [ObservableProperty]
    private string _updateVersion = string.Empty;

    [ObservableProperty]
    private string _updateChangelog = string.Empty;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _updateStatusText = string.Empty;

    [ObservableProperty]
    private string _trialCountdownText = string.Empty;

    /// <summary>
    /// Creation order matters. _uyghur is read from saved settings before BuildNavItems and the
    /// page view models, which take the flag. _settingsVm must exist before AccountViewModel, which
    /// receives it. EnvironmentCheckViewModel gets the Navigate method group, and the dashboard
    /// gets a lambda that navigates and returns true.
    /// </summary>
    public ShellViewModel(AuthService auth, SettingsService settings, ApiService api, UpdateService update, bool viewOnly = false, Action? returnToLogin = null)
    {
        _auth = auth;
        _settings = settings;
        _api = api;
        _update = update;
        _uyghur = string.Equals(settings.Settings.Language, LanguageSwitchService.UyghurLanguage, StringComparison.OrdinalIgnoreCase);
        _viewOnly = viewOnly;
        _returnToLogin = returnToLogin;
        NavItems = BuildNavItems();

        _douyinAudioVm = new DouyinAudioViewModel(auth, _uyghur);
        _douyinVideoVm = new DouyinVideoDownloadViewModel(auth, api, settings, _uyghur);
        _videoLiveVm = new VideoLiveViewModel(auth, api, _uyghur);
        _videoProcessVm = new VideoProcessViewModel(auth, _uyghur);
        _cameraAssistantVm = new CameraAssistantViewModel(auth, api, settings, _uyghur);
        _environmentCheckVm = new EnvironmentCheckViewModel(
            auth,
            api,
            settings,
            _cameraAssistantVm,
            _uyghur,
            Navigate);
        _settingsVm = new SettingsPageViewModel(settings);
        _settingsVm.CloseRequested += OnCloseSettingsRequested;
        _accountVm = new AccountViewModel(
            auth,
            api,
            _settingsVm,
            OnAccountVmRequestNavigate,
            update);
        _vipVm = new VipCenterViewModel(auth, api, _uyghur);
        _dashboardVm = new DashboardViewModel(auth, api, settings, tag => { Navigate(tag); return true; }, _uyghur);

        // 默认页
        Navigate(_viewOnly || _auth.CurrentUserHasActiveMainClientAccess ? Tag("Dashboard") : Tag("VipCenter"));

        if (!_viewOnly && ActiveNavId == Tag("Dashboard"))
        {
            _dashboardVm.EnsureLoadedAsync();
        }

        // Both auth events go to the same handler, so a session change and a user-data refresh
        // update the bindings the same way.
        _auth.UserDataUpdated += OnUserDataUpdated;
        _auth.SessionChanged += OnUserDataUpdated;

        // 启动授权状态定时检查
        if (!_viewOnly)
        {
            // The poll timer exists only outside view-only mode. With AutoReset it repeats every
            // interval until StopAuthMonitor or Dispose, and SetAuthMonitorInterval may change its
            // interval.
            _authMonitorTimer = new System.Timers.Timer(RemoteRefreshIntervalMs);
            _authMonitorTimer.Elapsed += OnAuthMonitorElapsed;
            _authMonitorTimer.AutoReset = true;
            _authMonitorTimer.Start();
        }

        if (!_viewOnly)
        {
            // The first check is not awaited. CheckMembershipAsync catches its own exceptions, so
            // discarding the task does not lose an error to the caller.
            _ = CheckMembershipAsync();
        }

        // 启动试用期倒计时
        StartTrialCountdown();
    }

    public void ApplyLanguage(string language)
    {
        // Returns early when the language is unchanged, so repeated calls do not rebuild anything.
        var uyghur = LanguageSwitchService.IsUyghur(language);
        if (_uyghur == uyghur)
            return;

        _uyghur = uyghur;
        NavItems = BuildNavItems();
        // The active item is looked up again by id in the rebuilt list so that the highlighted
        // entry keeps its localized label.
        ActiveNavItem = NavItems.Find(n => n.Id == ActiveNavId);
        _dashboardVm.ApplyLanguage(uyghur);
        _douyinAudioVm.ApplyLanguage(uyghur);
        _douyinVideoVm.ApplyLanguage(uyghur);
        _videoLiveVm.ApplyLanguage(uyghur);
        _videoProcessVm.ApplyLanguage(uyghur);
        _cameraAssistantVm.ApplyLanguage(uyghur);
        _environmentCheckVm.ApplyLanguage(uyghur);
        _vipVm.ApplyLanguage(uyghur);
        // The account and settings view models take no flag and read the language themselves.
        _accountVm.ApplyLanguage();
        _settingsVm.ApplyLanguage();
        OnPropertyChanged(nameof(BrandSubtitle));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(UserRoleText));
        // An empty property name makes WPF re-read every binding on this object, which covers all
        // the L-based text and layout properties.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The guard flag is cleared in finally, so a failed check still allows the next one. A null
    /// result means no update and leaves HasUpdate as it was. Any exception, including one thrown
    /// by the download that follows, ends in the failed-check status text.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        if (_isCheckingUpdate)
            return;

        _isCheckingUpdate = true;
        try
        {
            try
            {
                var info = await _update.CheckForUpdateAsync();
                if (info is null)
                {
                    return;
                }

                _latestUpdateInfo = info;
                HasUpdate = true;
                UpdateVersion = info.Version;
                UpdateChangelog = info.Changelog;
                UpdateStatusText = L("发现新版本 v" + info.Version, "يېڭى نەشر v" + info.Version);
                UpdateDialog? dialog = null;
                // The dialog is created on the UI thread and assigned inside the lambda. It is
                // read only after the invoke has completed.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    dialog = UpdateDialog.Show(info.Version, UpdateService.CurrentVersion, info.Changelog, info.Mandatory);
                });
                if (dialog?.ShouldUpdate == true)
                {
                    var progressDialog = await Application.Current.Dispatcher.InvokeAsync(() =>
                        UpdateDialog.ShowProgress(info.Version, UpdateService.CurrentVersion, info.Changelog));
                    await DownloadAndInstallUpdateAsync(progressDialog);
                }
            }
            catch
            {
                UpdateStatusText = L("检查失败", "تەكشۈرۈش مەغلۇپ بولدى");
            }
        }
        finally
        {
            _isCheckingUpdate = false;
        }
    }

    [RelayCommand]
    private async Task DownloadAndInstallUpdateAsync(UpdateDialog? progressDialog = null)
    {
        if (_latestUpdateInfo is null || IsDownloading)
            return;

        IsDownloading = true;
        UpdateStatusText = L("正在下载更新...", "يېڭىلانما چۈشۈرۈۋاتىدۇ...");
        var progress = new Progress<UpdateDownloadProgress>(p =>
        {
            DownloadProgress = p.Percent;
            UpdateStatusText = p.Percent >= 100
                ? L("下载完成，正在启动更新...", "چۈشۈرۈش تامام، يېڭىلاش باشلاۋاتىدۇ...")
                : L($"下载中 {p.Percent:0}%", $"چۈشۈرۈۋاتىدۇ {p.Percent:0}%");
            progressDialog?.SetProgress(p);
        });

        // A null path means the download failed. The branch below resets IsDownloading and shows
        // the error in the progress dialog.
        var installerPath = await _update.DownloadUpdateDetailedAsync(_latestUpdateInfo, progress);
        if (installerPath is not null)
        {
            UpdateStatusText = L("下载完成，正在启动更新...", "چۈشۈرۈش تامام، يېڭىلاش باشلاۋاتىدۇ...");
            progressDialog?.SetProgress(100);
            // After 100% is shown, the method waits 500 ms before ApplyUpdate starts the
            // installer.
            await Task.Delay(500);
            // On success IsDownloading stays true, which blocks further downloads. It is reset
            // only when ApplyUpdate returns false.
            if (!_update.ApplyUpdate(installerPath))
            {
                IsDownloading = false;
                var error = L("更新程序启动失败。", "يېڭىلاش پروگراممىسى قوزغىتىلمىدى.");
                UpdateStatusText = L($"启动失败：{error}", $"قوزغىتىش مەغلۇپ بولدى：{error}");
                progressDialog?.ShowDownloadError(UpdateStatusText);
            }
        }
        else
        {
            IsDownloading = false;
            var error = L("下载失败，请稍后重试。", "چۈشۈرۈش مەغلۇپ بولدى، كېيىن قايتا سىناڭ.");
            UpdateStatusText = L($"下载失败：{error}", $"چۈشۈرۈش مەغلۇپ بولدى：{error}");
            progressDialog?.ShowDownloadError(UpdateStatusText);
        }
    }

    [RelayCommand]
    private async Task StartUpdateFromBannerAsync()
    {
        if (_latestUpdateInfo is null || IsDownloading)
            return;

        UpdateDialog? dialog = null;
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            dialog = UpdateDialog.Show(_latestUpdateInfo.Version, UpdateService.CurrentVersion, _latestUpdateInfo.Changelog, _latestUpdateInfo.Mandatory);
        });
        if (dialog?.ShouldUpdate == true)
        {
            var progressDialog = await Application.Current.Dispatcher.InvokeAsync(() =>
                UpdateDialog.ShowProgress(_latestUpdateInfo.Version, UpdateService.CurrentVersion, _latestUpdateInfo.Changelog));
            await DownloadAndInstallUpdateAsync(progressDialog);
        }
    }

    /// <summary>打开账号对话框（独立弹层）。</summary>
    [RelayCommand]
    private void OpenAccountModal()
    {
        // In view-only mode the admin notice appears instead of the modal.
        if (_viewOnly)
        {
            ShowAdminOnlyNotice();
            return;
        }

        // The other overlays are closed first, so only one is open at a time, and the account
        // dialog always opens on its first tab.
        IsAccountMenuOpen = false;
        IsSettingsModalOpen = false;
        _accountVm.SelectedTabIndex = 0;
        IsAccountModalOpen = true;
    }

    [RelayCommand]
    private void CloseAccountModal()
    {
        IsAccountModalOpen = false;
    }

    [RelayCommand]
    private void OpenSettingsModal()
    {
        if (_viewOnly)
        {
            ShowAdminOnlyNotice();
            return;
        }

        IsAccountMenuOpen = false;
        IsAccountModalOpen = false;
        IsSettingsModalOpen = true;
    }

    [RelayCommand]
    private void CloseSettingsModal()
    {
        IsSettingsModalOpen = false;
    }

    private void OnCloseSettingsRequested()
    {
        IsSettingsModalOpen = false;
    }

    /// <summary>
    /// Called by the account view model. The modal is closed before navigating, so the new page is
    /// not left hidden behind it.
    /// </summary>
    private void OnAccountVmRequestNavigate(string id)
    {
        IsAccountModalOpen = false;
        Navigate(id);
    }

    [RelayCommand]
    private void SwitchLanguage()
    {
        // Only the saved language is toggled here. LanguageSwitchService.ApplyLanguage handles
        // applying it.
        var nextLang = LanguageSwitchService.ToggleLanguage(_settings.Settings.Language);
        LanguageSwitchService.ApplyLanguage(_settings, nextLang);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Flips between "light" and "dark" based on the current theme, saves the setting and
        // applies it. If the main window is a MainWindow, its chrome is refreshed as well.
        _settings.Settings.Theme = IsDarkTheme ? "light" : "dark";
        _settings.SaveSettings();
        ThemeService.ApplyTheme(_settings.Settings.Theme);
        if (Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.RefreshThemeChrome();
        }

        // 通知主题刷新
        OnPropertyChanged(nameof(ThemeButtonIcon));
        OnPropertyChanged(nameof(ThemeTooltip));
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    /// <summary>刷新当前页。</summary>
    [RelayCommand]
    private async Task RefreshCurrentAsync()
    {
        // The Dashboard and VIP center reload their data. Any other page is navigated to again,
        // which sets the same id and page instance once more.
        if (ActiveNavId == Tag("Dashboard"))
            await _dashboardVm.LoadAsync();
        else if (ActiveNavId == Tag("VipCenter"))
            await _vipVm.LoadDataAsync();
        else
            Navigate(ActiveNavId, ActiveNavId == Tag("VipCenter"));
    }

    /// <summary>打开会员中心，并切到对应套餐。</summary>
    [RelayCommand]
    private void OpenRenewModal()
    {
        // Despite its name, this does not open the renew modal. It closes every overlay and opens
        // the VIP center on the product that matches the current page, after the view-only check.
        if (_viewOnly)
        {
            ShowAdminOnlyNotice();
            return;
        }

        IsAccountModalOpen = false;
        IsSettingsModalOpen = false;
        IsAccountMenuOpen = false;
        IsRenewModalOpen = false;
        // For example, from VideoDownload the VIP center opens on "vip", from LiveController on
        // "svip", and from the Dashboard with no product selected.
        OpenVipCenter(MapNavTagToRenewProduct(ActiveNavId));
    }

    [RelayCommand]
    private void OpenPackageInfo()
    {
        IsAccountMenuOpen = false;
        IsAccountModalOpen = false;
        IsSettingsModalOpen = false;
        IsRenewModalOpen = false;
        PackageSelectDialog.ShowInfo(
            _vipVm.VipPrice,
            _vipVm.SvipPrice,
            _vipVm.VideoSmallDayPrice,
            _vipVm.VideoDayPrice,
            _uyghur,
            _vipVm.VideoSmallDayLimit,
            _vipVm.VideoDayLimit);
    }

    [RelayCommand]
    private void CloseRenewModal()
    {
        IsRenewModalOpen = false;
    }

    [RelayCommand]
    private void GoToLogin()
    {
        IsAccountMenuOpen = false;
        IsAccountModalOpen = false;
        IsRenewModalOpen = false;
        _returnToLogin?.Invoke();
    }

    [RelayCommand]
    private void RenewPayment()
    {
        IsRenewModalOpen = false;
        OpenVipCenter(MapNavTagToRenewProduct(ActiveNavId));
    }

    /// <summary>导航标识即页面名。</summary>
    private static string Tag(string page) => page;

    /// <summary>
    /// Maps a page id to the product the VIP center should focus on, or null when the page has no
    /// specific product.
    /// </summary>
    internal static string? MapNavTagToRenewProduct(string? navId)
    {
        if (navId == Tag("VideoAudioChange") || navId == Tag("VideoDownload"))
            return RenewProducts.ProductDouyinVip;
        if (navId == Tag("LiveController"))
            return RenewProducts.ProductVideoLive;
        if (navId == Tag("VideoProcess"))
            return AuthorizationProducts.VideoSmallDay;
        return null;
    }

    private void OpenVipCenter(string? focusProduct)
    {
        // The product is set before navigating, and fromRenew is true, so Navigate does not clear
        // it again.
        _vipVm.SetPaymentProduct(focusProduct);
        Navigate(Tag("VipCenter"), fromRenew: true);
    }

    [RelayCommand]
    public void Navigate(string id)
    {
        Navigate(id, false);
    }

    private void Navigate(string id, bool fromRenew)
    {
        // Steps run in order. The VideoProcess id is redirected to the Dashboard first, then VIP
        // center product handling, then the view-only redirect, then the Login and Settings ids
        // open modals instead of pages. In view-only mode, Navigate("Settings") shows the notice
        // and lands on the Dashboard.
        if (id == Tag("VideoProcess"))
        {
            Navigate(Tag("Dashboard"), false);
            return;
        }

        if (id == Tag("VipCenter") && !fromRenew)
            _vipVm.SetPaymentProduct(null);

        if (_viewOnly && id != Tag("Dashboard"))
        {
            ShowAdminOnlyNotice();
            id = Tag("Dashboard");
        }

        if (id == Tag("Login"))
        {
            OpenAccountModal();
            return;
        }

        if (id == Tag("Settings"))
        {
            OpenSettingsModal();
            return;
        }
        ActiveNavId = id;
        // ActiveNavItem is null for an id that is not in NavItems, and the switch below then falls
        // back to the dashboard view model while ActiveNavId keeps the given id.
        ActiveNavItem = NavItems.Find(n => n.Id == id);
        CurrentPage = id switch
        {
            var x when x == Tag("Dashboard") => _dashboardVm,
            var x when x == Tag("VideoAudioChange") => _douyinAudioVm,
            var x when x == Tag("VideoDownload") => _douyinVideoVm,
            var x when x == Tag("LiveController") => _videoLiveVm,
            var x when x == Tag("VideoProcess") => _videoProcessVm,
            var x when x == Tag("CameraAssistant") => GetCameraAssistantView(),
            var x when x == Tag("EnvironmentCheck") => _environmentCheckVm,
            var x when x == Tag("VipCenter") => _vipVm,
            var x when x == Tag("Login") => _accountVm,
            var x when x == Tag("Settings") => _settingsVm,
            _ => _dashboardVm
        };

        if (id == Tag("LiveController"))
        {
            // Started on every visit to the live page and not awaited.
            _videoLiveVm.EnsureLiveAudioCatalogAsync();
        }

        // A reference comparison, so it also covers unknown ids that fell back to the dashboard
        // view model.
        if (!_viewOnly && CurrentPage == _dashboardVm)
        {
            _dashboardVm.EnsureLoadedAsync();
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // Nothing happens unless the user confirms the dialog.
        if (!AlertDialog.ShowConfirm(
            L("退出登录", "تىزىمدىن چىق"),
            L("确定要退出登录吗？", "تىزىمدىن چىقاملا؟"),
            L("退出", "تىزىمدىن چىق"),
            LanguageSwitchService.CancelButtonText))
        {
            return;
        }

        DoLogout();
    }

    private void DoLogout()
    {
        // Running licensed features are stopped before the auth service logs out.
        StopVideoLiveForAuthExpired();
        _auth.Logout();
    }

    /// <summary>停止所有授权相关功能。</summary>
    private void StopVideoLiveForAuthExpired(bool keepVideoProcessing = false)
    {
        // Stops every licensed feature. With keepVideoProcessing true, video processing is left
        // running. The camera view's output is stopped before its view model.
        _douyinAudioVm.StopAudioIfRunning();
        _douyinVideoVm.StopIfRunning();
        _videoLiveVm.StopAudioIfRunning();
        if (!keepVideoProcessing)
        {
            _videoProcessVm.StopIfRunning();
        }
        _cameraAssistantView?.StopAllOutput();
        _cameraAssistantVm.StopIfRunning();
    }

    /// <summary>启动后与定时轮询：任一产品授权过期立即停止相关功能。</summary>
    private void CheckAndStopAuthorizedFeaturesIfExpired()
    {
        // Enforces each product's access rule separately. With no user, or status exactly
        // "expired" or "banned", everything stops. Audio and video download need a trial or VIP,
        // live needs a trial or SVIP, processing follows CanAccess, and camera needs main client
        // access. A user with SVIP only loses audio and download but keeps live.
        var user = _auth.CurrentUser;
        if (user == null
            || user.Status == "expired"
            || user.Status == "banned")
        {
            StopVideoLiveForAuthExpired();
            return;
        }

        if (!user.IsTrialActive && !user.IsVipActive)
        {
            if (_douyinAudioVm.IsRunning)
                _douyinAudioVm.StopAudioIfRunning();
            // The download view model is also stopped when a link has only been resolved, not just
            // while resolving or downloading.
            if (_douyinVideoVm.IsResolving || _douyinVideoVm.IsDownloading || _douyinVideoVm.IsResolved)
                _douyinVideoVm.StopIfRunning();
        }

        if (!user.IsTrialActive && !user.IsSvipActive && _videoLiveVm.IsRunning)
            _videoLiveVm.StopAudioIfRunning();

        if (!_videoProcessVm.CanAccess)
        {
            if (_videoProcessVm.IsProcessing || _videoProcessVm.IsBatchProcessing)
                _videoProcessVm.StopIfRunning();
        }

        if (!_auth.CurrentUserHasActiveMainClientAccess)
        {
            _cameraAssistantView?.StopAllOutput();
            _cameraAssistantVm.StopIfRunning();
        }
    }

    /// <summary>校验会话并同步会员状态；会话异常时停止相关功能并退出登录。</summary>
    private async Task CheckMembershipAsync()
    {
        // Returns at once after Dispose or while a check is running. Each step that can show a
        // dialog or touch bindings goes through Dispatcher.Invoke, because this runs on the
        // timer's thread-pool thread. Any exception is swallowed and the session is kept, and
        // finally clears the busy flag.
        if (_disposed || _membershipCheckBusy)
        {
            return;
        }

        _membershipCheckBusy = true;
        try
        {
            // Access is sampled before the server call, so changes in either direction can be
            // detected after the session check.
            var accessBefore = _auth.CurrentUserHasActiveMainClientAccess;
            var vipMinutes = _auth.VipMinutesRemaining;
            // Warns once when between 0 and 10 minutes remain. The "0" format rounds, so 7.4
            // minutes shows as 7 and 7.6 as 8.
            if (vipMinutes is { } minutes
                && minutes > 0
                && minutes <= 10
                && !_expiryNoticeShown)
            {
                _expiryNoticeShown = true;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AlertDialog.Show(
                        L("导入授权", "دەسلەپكى ھوقۇق"),
                        L($"您的权限将在 {vipMinutes:0} 分钟后到期，请尽快续费。", $"ھوقۇقىڭىز {vipMinutes:0} مىنۇتتىن كېيىن ئۆتىدۇ، دەرھال سۈرۈم سېلىڭ."),
                        AlertDialog.AlertKind.Warning);
                });
            }

            var status = await _auth.VerifySessionCodeAsync("monitor");
            switch (status)
            {
                case AuthService.SessionCodeValid:
                    // Going back to the one-minute interval also ends the 5 or 15 second polling
                    // that follows a no-access or error result.
                    SetAuthMonitorInterval(RemoteRefreshIntervalMs);
                    var accessNow = _auth.CurrentUserHasActiveMainClientAccess;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        NotifyMembershipRelatedProperties();
                        CheckAndStopAuthorizedFeaturesIfExpired();
                        // Both sides are plain bools, so the non-short-circuit & gives the same
                        // result as &&. Only a change from no access to access shows the notice,
                        // re-arms the expiry warning and leaves the VIP center for the Dashboard.
                        if (!accessBefore & accessNow)
                        {
                            _expiryNoticeShown = false;
                            AlertDialog.Show(
                                L("授权已开通", "ھوقۇق ئېچىلدى"),
                                L("当前授权已生效，可继续执行推流或监控。", "نۆۋەتتىكى ھوقۇق كۈچكە ئىگە بولدى، ئىتتىرىش ياكى كۆزىتىشنى داۋاملاشتۇرالايسىز."),
                                AlertDialog.AlertKind.Info);
                            if (ActiveNavId == Tag("VipCenter"))
                            {
                                Navigate(Tag("Dashboard"));
                            }
                        }

                        // Cleared on every valid result, so a later loss of access shows its
                        // warning again.
                        _accessLossNoticeShown = false;
                    });
                    break;
                case AuthService.SessionCodeNoAccess:
                    // Features are stopped on every no-access poll, every 5 seconds. The warning
                    // appears only if access was present when this check began and it has not been
                    // shown yet.
                    SetAuthMonitorInterval(NoAccessRefreshIntervalMs);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StopVideoLiveForAuthExpired();
                        if (accessBefore && !_accessLossNoticeShown)
                        {
                            _accessLossNoticeShown = true;
                            AlertDialog.Show(
                                L("授权已到期", "ھوقۇق مۇددىتى ئۆتتى"),
                                L(
                                    "当前授权已到期，监控功能已自动停止，请续费后继续使用。",
                                    "نۆۋەتتىكى ھوقۇقنىڭ مۇددىتى ئۆتتى، كۆزەتكۈچ ئىقتىدارى ئاپتوماتىك توختاتىلدى، داۋاملاشتۇرۇش ئۈچۈن سۈرۈم سېلىڭ."),
                                AlertDialog.AlertKind.Warning);
                        }
                    });
                    break;
                case AuthService.SessionCodeInvalid:
                    // Each terminal result below stops the poll timer before showing its dialog,
                    // so no further tick runs while the dialog is open, and then logs out.
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("登录已失效", "تىزىم مۇددىتى ئۆتتى"),
                            L("当前账号未登录或登录已失效。", "نۆۋەتتىكى ھېساب تىزىمغا كىرمىگەن ياكى تىزىم مۇددىتى ئۆتكەن."),
                            AlertDialog.AlertKind.Info);
                        DoLogout();
                    });
                    break;
                case AuthService.SessionCodeLoggedOut:
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("账号已退出", "ھېسابتىن چىقىلدى"),
                            L("当前账号已退出登录，请重新登录后继续使用。", "نۆۋەتتىكى ھېساب تىزىمدىن چىقىرىلدى، داۋاملاشتۇرۇش ئۈچۈن قايتا تىزىمدىن ئۆتۈڭ."),
                            AlertDialog.AlertKind.Info);
                        DoLogout();
                    });
                    break;
                case AuthService.SessionCodeDeviceConflict:
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("账号被挤下线", "ھېسابنى باشقا جايدىن تىزىمغا كېرىشتى"),
                            L("此账号已在其他位置登录。", "بۇ ھېساب باشقا جايدىن تىزىمغا كىرگەن."),
                            AlertDialog.AlertKind.Info);
                        DoLogout();
                    });
                    break;
                // The literal "expired" is matched alongside the AuthService constants.
                case "expired":
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("授权到期", "ھوقۇق مۇددىتى ئۆتتى"),
                            L("当前账号授权已到期，请续费后继续使用。", "نۆۋەتتىكى ھېسابنىڭ ھوقۇق مۇددىتى ئۆتتى، داۋاملاشتۇرۇش ئۈچۈن سۈرۈم سېلىڭ."),
                            AlertDialog.AlertKind.Error);
                        DoLogout();
                    });
                    break;
                case AuthService.SessionCodeConnectionError:
                case AuthService.SessionCodeServerError:
                    // Network and server errors keep the session and poll again every 15 seconds.
                    SetAuthMonitorInterval(ConnectionRetryIntervalMs);
                    break;
                case AuthService.SessionCodeAccountBanned:
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("账号已封禁", "ھېسابقا چەكلىمە قويۇلدى"),
                            string.IsNullOrWhiteSpace(_auth.LastSecurityAlertMessage)
                                ? L("当前账号无法继续登录，请联系管理员。", "نۆۋەتتىكى ھېساب داۋاملىق تىزىمغا كىرەلمەيدۇ، باشقۇرغۇچى بىلەن ئالاقىلىشىڭ.")
                                : _auth.LastSecurityAlertMessage,
                            AlertDialog.AlertKind.Error);
                        DoLogout();
                    });
                    break;
                // Any other result code is treated as the auth system being unreachable, which
                // ends the session.
                default:
                    StopAuthMonitor();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AlertDialog.Show(
                            L("授权系统无法连接", "ھوقۇق سىستېمىسىغا ئۇلانمىدى"),
                            L("当前无法连接授权系统，请检查网络后重试。", "ھازىر ھوقۇق سىستېمىسىغا ئۇلاشقا بولمىدى، تور ئۇلىنىشىنى تەكشۈرۈپ قايتا سىناڭ."),
                            AlertDialog.AlertKind.Warning);
                        DoLogout();
                    });
                    break;
            }
        }
        catch
        {
            // 校验失败时不打断当前会话
        }
        finally
        {
            _membershipCheckBusy = false;
        }
    }

    private void SetAuthMonitorInterval(double intervalMs)
    {
        // Does nothing without a timer (view-only mode) or when the interval is already within 1
        // ms of the target. Setting Interval on an enabled System.Timers.Timer restarts its count,
        // so skipping an unchanged value avoids delaying the next tick.
        if (_authMonitorTimer == null || Math.Abs(_authMonitorTimer.Interval - intervalMs) < 1)
        {
            return;
        }

        _authMonitorTimer.Interval = intervalMs;
    }

    private void StopAuthMonitor()
    {
        // Stops the timer but keeps it; Dispose releases it.
        _authMonitorTimer?.Stop();
    }

    /// <summary>
    /// The event signature requires async void. CheckMembershipAsync catches its own exceptions, so
    /// none escape to the timer thread.
    /// </summary>
    private async void OnAuthMonitorElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        await CheckMembershipAsync();
    }

    private void OnUserDataUpdated()
    {
        // Auth events may arrive on any thread. Invoke runs the refresh on the UI thread and waits
        // for it.
        if (_disposed)
        {
            return;
        }

        Application.Current.Dispatcher.Invoke(RefreshMembershipBindings);
    }

    private void RefreshMembershipBindings()
    {
        // Checked again because Dispose may run between the dispatcher call being queued and this
        // code running.
        if (_disposed)
        {
            return;
        }

        // Raises every user-derived property of the shell, then notifies the child view models,
        // and finally stops features the updated user may no longer have.
        OnPropertyChanged(nameof(CurrentUser));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(UserInitial));
        OnPropertyChanged(nameof(AvatarUrl));
        OnPropertyChanged(nameof(HasAvatar));
        OnPropertyChanged(nameof(AvatarImageSource));
        OnPropertyChanged(nameof(IsTrialUser));
        OnPropertyChanged(nameof(VipRemainingText));
        OnPropertyChanged(nameof(SvipRemainingText));
        OnPropertyChanged(nameof(VideoDayPassRemainingText));
        OnPropertyChanged(nameof(AccessStateText));
        OnPropertyChanged(nameof(AccessStateDetailText));
        NotifyMembershipRelatedProperties();
        CheckAndStopAuthorizedFeaturesIfExpired();
    }

    /// <summary>会员 / 试用权限变化时同步到各授权页。</summary>
    private void NotifyMembershipRelatedProperties()
    {
        // Each page view model refreshes its own membership bindings, then the shell's two state
        // texts are raised.
        _dashboardVm.NotifyMembershipProperties();
        _vipVm.NotifyMembershipProperties();
        _accountVm.NotifyMembershipProperties();
        _douyinAudioVm.NotifyMembershipProperties();
        _videoLiveVm.NotifyMembershipProperties();
        _videoProcessVm.NotifyMembershipProperties();
        _cameraAssistantVm.NotifyMembershipProperties();
        _environmentCheckVm.NotifyMembershipProperties();
        OnPropertyChanged(nameof(AccessStateText));
        OnPropertyChanged(nameof(AccessStateDetailText));
    }

    public void Dispose()
    {
        // Safe to call more than once. Events are unsubscribed before the timers stop, so a late
        // auth event finds _disposed set and returns.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _auth.UserDataUpdated -= OnUserDataUpdated;
        _auth.SessionChanged -= OnUserDataUpdated;
        _authMonitorTimer?.Stop();
        _authMonitorTimer?.Dispose();
        _authMonitorTimer = null;
        // The trial DispatcherTimer only needs stopping, since DispatcherTimer does not implement
        // IDisposable.
        _trialTimer?.Stop();
        _vipVm.Dispose();
        _dashboardVm.Dispose();
        _douyinAudioVm.Dispose();
        _douyinVideoVm.Dispose();
        _videoLiveVm.Dispose();
        // The camera view's output is stopped before its view model is disposed, matching the stop
        // order in StopVideoLiveForAuthExpired.
        _cameraAssistantView?.StopAllOutput();
        _cameraAssistantVm.Dispose();
        _environmentCheckVm.Dispose();
    }

    /// <summary>
    /// MemberNotNull tells the compiler the field is non-null after this returns. The view is built
    /// once with the camera view model as its DataContext and reused on later visits.
    /// </summary>
    [MemberNotNull(nameof(_cameraAssistantView))]
    private CameraAssistantView GetCameraAssistantView()
    {
        _cameraAssistantView ??= new CameraAssistantView
        {
            DataContext = _cameraAssistantVm
        };
        return _cameraAssistantView;
    }
}

/// <summary>续费时会员中心认得的套餐标识（见 VipCenterViewModel.SetPaymentProduct）。</summary>
public static class RenewProducts
{
    /// <summary>
    /// Product keys passed to SetPaymentProduct through MapNavTagToRenewProduct: "vip" for the
    /// audio and video download pages, "svip" for the live page.
    /// </summary>
    public const string ProductDouyinVip = "vip";
    public const string ProductVideoLive = "svip";
}

/// <summary>
/// Holds the product key that MapNavTagToRenewProduct returns for the VideoProcess id.
/// </summary>
public static class AuthorizationProducts
{
    public const string VideoSmallDay = "video_day_small";
}
