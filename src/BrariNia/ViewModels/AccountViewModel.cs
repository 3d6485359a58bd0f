/*
 * Backs a full-screen account and settings page. It shows the signed-in user from AuthService as
 * display strings in Chinese or Uyghur, with the language taken from the settings view model's
 * IsUyghurLanguage flag. It also runs commands for avatar upload, renaming, membership refresh,
 * SMS-verified password change and app update. Nearly every display property is computed on each
 * read, so after a change the code raises PropertyChanged by name, and NotifyMembershipProperties
 * and ApplyLanguage do this in bulk. Server calls go through ApiService with the user id and login
 * token. On success the local User object is changed in place and handed back through
 * AuthService.UpdateUser. Downloading an update needs a prior successful CheckForUpdateAsync,
 * which stores the UpdateInfo that DownloadUpdateAsync reads.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BrariNia.Models;
using BrariNia.Services;
using BrariNia.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace BrariNia.ViewModels;

/// <summary>
/// 账户与设置全屏页 ViewModel。
/// </summary>
public partial class AccountViewModel : ObservableObject
{
    /// <summary>
    /// Supplies CurrentUser, LoginToken and user persistence; every user-facing property reads
    /// through it, so none of them caches user data.
    /// </summary>
    private readonly AuthService _auth;
    private readonly ApiService _api;
    private readonly Action<string>? _navigateAction;
    private readonly UpdateService? _updateSvc;
    /// <summary>
    /// Set only when a check returns an update, and cleared at the start of each check;
    /// DownloadUpdateAsync does nothing while it is null.
    /// </summary>
    private UpdateInfo? _latestUpdate;
    private readonly SettingsPageViewModel _settingsVm;

    // ====== 当前用户信息 ======
    public User? User => _auth.CurrentUser;
    public string Username => User?.Username ?? "";
    /// <summary>
    /// Takes the first character of the name and upper-cases it, so "alice" gives "A"; an empty or
    /// missing name gives "?".
    /// </summary>
    public string UserInitial => Username.Length > 0 ? Username[0].ToString().ToUpper() : "?";
    /// <summary>
    /// A null, empty or whitespace phone shows the localized "not bound" text instead.
    /// </summary>
    public string Phone => !string.IsNullOrWhiteSpace(User?.Phone) ? User.Phone! : L("未绑定手机号", "تېلېفون نومۇر باغلانمىغان");

    public bool IsAdmin => false;

    /// <summary>
    /// A trial takes precedence; every other user, including one whose VIP has lapsed, shows the
    /// online-account label.
    /// </summary>
    public string Role => User?.IsTrialActive == true ? L("试用会员", "سىناق ئەزاسى") : L("在线账号", "توردىكى ھېسابات");
    /// <summary>
    /// Checked in order: trial first, then active VIP, and otherwise expired, so a user with no VIP
    /// at all also reads as expired here.
    /// </summary>
    public string VipStatus => User?.IsTrialActive == true
        ? L("试用会员", "سىناق ئەزاسى")
        : User?.IsVipActive == true ? L("在线账号", "توردىكى ھېسابات") : L("已过期", "ۋاقتى ئۆتتى");
    /// <summary>
    /// The expiry text from the model goes through the single-argument L, which swaps known Chinese
    /// fragments in Uyghur mode.
    /// </summary>
    public string VipExpire => User?.IsTrialActive == true ? L("试用到期", "سىناق ۋاقتى تۈگەيدۇ") : L(User?.VipExpireDisplay);
    /// <summary>SVIP 状态：SVIP 未生效但有到期时间时显示为已过期。</summary>
    public string SvipStatus => User?.IsTrialActive == true
        ? L("试用会员", "سىناق ئەزاسى")
        : User?.IsSvipActive == true
            ? L("在线账号", "توردىكى ھېسابات")
            : !string.IsNullOrEmpty(User?.SvipExpireTime) ? L("已过期", "ۋاقتى ئۆتتى") : L("未开通", "ئېچىلمىغان");
    /// <summary>
    /// Same pattern as VipExpire: trial users see a fixed label, others see the model's display
    /// text passed through the fragment translator.
    /// </summary>
    public string SvipExpire => User?.IsTrialActive == true ? L("试用到期", "سىناق ۋاقتى تۈگەيدۇ") : L(User?.SvipExpireDisplay);
    public string ExportPassStatus => User?.CanUseVideoProcessing == true ? L("次数卡可用", "ۋاقىت بىلەت ھازىر ئىشلەتكىلى بولىدۇ") : L("需要购买", "سېتىۋېلىش كېرەك");
    /// <summary>
    /// Missing values fall back to 0, and the balance uses format 0.##, so 12.50 shows as "12.5"
    /// and 3 shows as "3".
    /// </summary>
    public string ExportPassExpire => L(
        $"剩余 {(User?.VideoDayPassDownloadsRemaining ?? 0)} 次卡，账户余额 {(User?.VideoBalance ?? 0m):0.##}",
        $"ۋاقىت بىلەت {(User?.VideoDayPassDownloadsRemaining ?? 0)}، ھېساباتتىكى نۇسخا {(User?.VideoBalance ?? 0m):0.##}");

    // ====== 头像 ======
    public string? AvatarUrl => User?.AvatarUrl;
    public bool HasAvatar => !string.IsNullOrEmpty(AvatarUrl);
    /// <summary>
    /// Built again by ShellViewModel.LoadAvatarImage on every read, which is why avatar changes
    /// raise change notification for this property explicitly.
    /// </summary>
    public System.Windows.Media.ImageSource? AvatarImageSource => ShellViewModel.LoadAvatarImage(AvatarUrl);

    /// <summary>
    /// Without a user this is 9999, which keeps VipWarn false.
    /// </summary>
    public int VipDays => User?.VipDaysLeft ?? 9999;
    /// <summary>
    /// True only for 1 to 7 days left; 0 or negative days do not warn.
    /// </summary>
    public bool VipWarn => VipDays > 0 && VipDays <= 7;
    public SettingsPageViewModel Settings => _settingsVm;
    /// <summary>
    /// Read live from the settings view model; this class raises nothing when it changes on its
    /// own, and ApplyLanguage refreshes the bindings.
    /// </summary>
    public bool IsUyghur => Settings.IsUyghurLanguage;

    /// <summary>
    /// Uyghur switches to right-to-left flow, ideal text formatting and a right-docked tab strip;
    /// text alignment stays Left in both languages.
    /// </summary>
    public string AccountFlowDirection => IsUyghur ? "RightToLeft" : "LeftToRight";
    public System.Windows.Media.TextFormattingMode AccountTextFormattingMode => IsUyghur ? System.Windows.Media.TextFormattingMode.Ideal : System.Windows.Media.TextFormattingMode.Display;
    public System.Windows.Media.TextHintingMode AccountTextHintingMode => IsUyghur ? System.Windows.Media.TextHintingMode.Animated : System.Windows.Media.TextHintingMode.Fixed;
    public System.Windows.Media.TextRenderingMode AccountTextRenderingMode => IsUyghur ? System.Windows.Media.TextRenderingMode.Auto : System.Windows.Media.TextRenderingMode.ClearType;
    public TextAlignment AccountTextAlignment => TextAlignment.Left;
    public System.Windows.Controls.Dock AccountTabStripPlacement => IsUyghur
        ? System.Windows.Controls.Dock.Right
        : System.Windows.Controls.Dock.Left;
    public System.Windows.Media.FontFamily AccountFontFamily => IsUyghur
        ? LanguageSwitchService.UyghurFont
        : LanguageSwitchService.ChineseFont;
    /// <summary>
    /// Chinese mode has no separate bold family and reuses ChineseFont.
    /// </summary>
    public System.Windows.Media.FontFamily AccountBoldFontFamily => IsUyghur
        ? LanguageSwitchService.UyghurBoldFont
        : LanguageSwitchService.ChineseFont;

    public string ProfileTabText => L("账户资料", "ھېسابات");
    public string GeneralTabText => L("通用设置", "ئادەتتىكى تەڭشەك");
    public string SecurityTabText => L("密码安全", "مەخپىي نۇمۇر");
    public string UpdateTabText => L("检查更新", "سىناق ياسىغۇچى");
    public string MembershipTitle => L("会员中心", "ئەزالىق ئوتتۇرا گورۇپپا");
    public string UploadAvatarText => L("上传头像", "ئۇلاش باش رەسىمى");
    public string EditNameTextLabel => L("编辑姓名", "تەھرىرلە ئىسمى");
    public string SaveText => L("保存", "ساقلا");
    public string CancelText => L("取消", "بەرھەق قىل");
    public string RefreshText => L("刷新", "يېڭىلاش");
    public string GoVipText => L("开通VIP", "ئېچىش VIP");
    public string WindowsSoundText => L("Windows声音设置", "Windows ئاۋازى تەڭشىكى");
    public string OpenText => L("打开", "ئاچ");
    public string DriverToolsText => L("虚拟声卡驱动工具", "نەزەرىيە ئاۋاز تاختىسى قوزغىتىش قورالى");
    public string InstallCableText => L("安装 VB-CABLE", "قاچيلاش VB-CABLE");
    public string CheckFfmpegText => L("检测 FFmpeg", "تەكشۈر FFmpeg");
    public string OpenFfmpegFolderText => L("打开 FFmpeg 文件夹", "ئېچىش FFmpeg ھۆججەت تۇتقۇچ");
    public string PhoneText => L("手机号", "تېلېفون نومۇر");
    public string SmsCodeText => L("短信验证码", "قىسقا ئۇچۇر دەلىللەش كودى");
    public string NewPasswordText => L("新密码", "يېڭى پارول");
    public string ConfirmPasswordText => L("确认新密码", "يېڭى پارولنى جەزملە");
    public string VersionInfoText => L("版本信息", "نەشرى ئۇچۇرى");
    public string AppVersionText => L("应用版本", "ئىلەن نەشرى");
    public string PlatformText => L("操作系统", "مەشغۇلات سىستېمىسى");
    public string RuntimeText => L(".NET 运行时", ".NET نۇسخا چاقىرىمى");
    public string ArchitectureText => L("系统架构", "سىستېما قۇرۇلمىسى");
    public string CheckUpdateText => L("检查更新", "سىناق ياسىغۇچى");
    public string DownloadUpdateText => L("下载更新", "چۈشۈرۈش يېڭىلا");
    public string SavingText => L("保存中", "ساقلاش");
    public string AccountSubtitle => L("按正常软件账号页的结构编辑资料、查看会员，并处理头像和退出登录。", "سېتىۋالغىچىنىڭ ھېسابات بەت قۇرۇلمىسىدىكى ھېسابات، ئەزالىق كۆرۈش، باش رەسىم يېڭىلا، چىقىش قەدەملىرىنى بىر يەرگە قوشۇپ ئەندىلىك تەھرىرلە ئالدى.");
    public string BasicInfoTitle => L("基础资料", "ئاساسىي ئۇچۇر");
    public string MembershipSummaryText => L("这里集中查看你的会员状态、到期时间和导出权益摘要。", "بۇ يەردە سىز نىڭ ئەزالىق ھالىتى، ئەزالىق ۋاقتى ۋە يۆتكەش ھوقۇق خلاسىسىنى بىر يەردىن كۆرەلەيسىز。");
    public string SecuritySubtitle => L("短信验证后修改登录密码，保持与正常软件账号页一致。", "قىسقا ئۇچۇر دەلىللەندىن كىيىن پارولنى تۈزەت، سېتىۋالغىچىنىڭ ھېسابات بەت قۇرۇلمىسى بىلەن ئىزچىل ساقلا。");
    public string UpdateSubtitle => L("用于检查 DRADEREX LiveAssist 是否有新版本、是否正在下载，以及给卡顿场景提供可操作入口。", "بۇ فۇنكسىيە DRADEREX LiveAssist نىڭ يېڭى نەشرى بار-يوقلۇقىنى تەكشۈرۈش، چۈشۈرۈۋاتقان-چۈشۈرمەيدىغانلىقىنى بىلىش ھەمدە گىرەلەڭگە كەلگەندە ئىشقا سالغىلى بولىدىغان كىرىش ئىشىكى سۇنۇش ئۈچۈن.");
    public string DisplayNameText => L("显示名称", "كۆرسىتىش نامى");
    public string ChangePasswordText => L("修改密码", "پارول تۈزەت");
    public string LogoutText => L("退出登录", "چىق");
    /// <summary>
    /// Priority runs countdown text first, then the sending label, then the send label, so during
    /// the cooldown the button shows text such as "45秒".
    /// </summary>
    public string SmsCodeButtonText => !string.IsNullOrWhiteSpace(SmsCodeCountdownText)
        ? SmsCodeCountdownText
        : IsSendingSmsCode ? L("发送中...", "ئەۋەتىۋاتىدۇ...") : L("发送", "ئەۋەت");
    /// <summary>
    /// Takes three version components from the entry assembly, for example 2.3.1, and falls back to
    /// "2.0.0" when there is no entry assembly or version.
    /// </summary>
    public string AppVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "2.0.0";
    public string Platform => Environment.OSVersion.Platform == PlatformID.Win32NT
        ? L("Windows", "Windows")
        : Environment.OSVersion.Platform.ToString();
    public string Architecture => Environment.Is64BitOperatingSystem ? "x64" : "x86";
    /// <summary>
    /// Uses only the major and minor parts of the runtime version, so runtime 8.0.x yields ".NET
    /// 8.0".
    /// </summary>
    public string RuntimeVersion => "." + "NET " + Environment.Version.Major + "." + Environment.Version.Minor;
    /// <summary>
    /// Always reads true; assignments from bindings are accepted and discarded.
    /// </summary>
    public bool AutoRefreshStatus
    {
        get => true;
        set { }
    }

    /// <summary>
    /// Each field below becomes a public observable property through the CommunityToolkit source
    /// generator, with a capitalized name.
    /// </summary>
    [ObservableProperty]
    private bool isRefreshingStatus;

    [ObservableProperty]
    private string refreshStatusText = "";

    [ObservableProperty]
    private string oldPassword = "";

    [ObservableProperty]
    private string newPassword = "";

    [ObservableProperty]
    private string confirmPassword = "";

    [ObservableProperty]
    private string passwordMessage = "";

    [ObservableProperty]
    private bool passwordSuccess;

    [ObservableProperty]
    private bool isChangingPassword;

    [ObservableProperty]
    private string smsCode = "";

    [ObservableProperty]
    private bool canSendSmsCode = true;

    [ObservableProperty]
    private bool isSendingSmsCode;

    [ObservableProperty]
    private string smsCodeCountdownText = "";

    [ObservableProperty]
    private bool isEditingName;

    [ObservableProperty]
    private string editNameText = "";

    [ObservableProperty]
    private string nameMessage = "";

    [ObservableProperty]
    private bool isSavingName;

    /// <summary>
    /// Bound to the page's tab control to pick the visible tab.
    /// </summary>
    [ObservableProperty]
    private int selectedTabIndex;

    [ObservableProperty]
    private bool isCheckingUpdate;

    [ObservableProperty]
    private string updateCheckText = "";

    /// <summary>
    /// Becomes true only after a check returns an update; it signals that DownloadUpdateAsync has
    /// something to download.
    /// </summary>
    [ObservableProperty]
    private bool updateCheckHasNew;

    /// <summary>
    /// Without navigateAction, GoToVip does nothing; without updateSvc, both update commands return
    /// at once.
    /// </summary>
    public AccountViewModel(AuthService auth, ApiService api, SettingsPageViewModel settingsVm, Action<string>? navigateAction = null, UpdateService? updateSvc = null)
    {
        _auth = auth;
        _api = api;
        _settingsVm = settingsVm;
        _navigateAction = navigateAction;
        _updateSvc = updateSvc;
    }

    [RelayCommand]
    private async Task UploadAvatarAsync()
    {
        // The filter limits the picker to png, jpg, jpeg and bmp, with an all-files fallback.
        var dialog = new OpenFileDialog
        {
            Title = L("选择头像图片", "باش رەسىم تاللاڭ"),
            Filter = L("图片文件|*.png;*.jpg;*.jpeg;*.bmp|所有文件|*.*", "رەسىم ھۆججىتى|*.png;*.jpg;*.jpeg;*.bmp|بارلىق ھۆججەتلەر|*.*")
        };
        // Returns when the dialog is cancelled or no one is signed in.
        if (dialog.ShowDialog() != true || User == null) return;
        // A missing token is sent as an empty string and left for the server to reject.
        var result = await _api.UploadAvatarAsync(User.Id, _auth.LoginToken ?? "", dialog.FileName);
        if (result.Success && !string.IsNullOrEmpty(result.Avatar))
        {
            // Only the returned avatar value is stored; the bindings are then told to read
            // HasAvatar, AvatarUrl and the image again.
            User.Avatar = result.Avatar;
            OnPropertyChanged(nameof(HasAvatar));
            OnPropertyChanged(nameof(AvatarUrl));
            OnPropertyChanged(nameof(AvatarImageSource));
            // Hands the changed user back to AuthService so the new avatar reaches other views.
            _auth.UpdateUser(User);
        }
        else
        {
            // Uses the server's error text when there is one, otherwise a generic upload-failed
            // message.
            AlertDialog.Show(L("上传失败", "يۈكلەش مەغلۇپ بولدى"), result.Error ?? L("头像上传失败", "باش رەسىم يۈكلەش مەغلۇپ بولدى"), AlertDialog.AlertKind.Warning);
        }
    }

    [RelayCommand]
    private void StartEditName()
    {
        // Starts the editor with the current name, which is empty when no user is signed in.
        EditNameText = Username;
        IsEditingName = true;
        NameMessage = "";
    }

    [RelayCommand]
    private void CancelEditName()
    {
        IsEditingName = false;
        EditNameText = "";
        NameMessage = "";
    }

    [RelayCommand]
    private async Task SaveNameAsync()
    {
        // Length is checked after trimming, so " a " is rejected and "Al" is accepted.
        if (string.IsNullOrWhiteSpace(EditNameText) || EditNameText.Trim().Length < 2)
        {
            NameMessage = L("姓名至少2个字符", "ئىسىم ئەڭ ئازى بىلەن 2 ھەرىپتىن تەركىب تاپىدۇ");
            return;
        }
        // Validation runs first, so a missing user quietly ends the command only for input that is
        // valid.
        if (User == null) return;

        // The busy flag covers only the server call and is cleared before the result is checked.
        IsSavingName = true;
        NameMessage = "";
        var result = await _api.UpdateProfileAsync(User.Id, _auth.LoginToken ?? "", username: EditNameText.Trim());
        IsSavingName = false;

        if (result.Success)
        {
            // Stores the trimmed name, the same value that was sent to the server.
            User.Username = EditNameText.Trim();
            _auth.UpdateUser(User);
            OnPropertyChanged(nameof(Username));
            OnPropertyChanged(nameof(UserInitial));
            IsEditingName = false;
            NameMessage = "";
        }
        else
        {
            NameMessage = result.Error ?? L("修改失败", "ئۆزگەرتىش مەغلۇپ بولدى");
        }
    }

    [RelayCommand]
    private void GoToVip()
    {
        // Passes the route key "VipCenter" to the host, which does the navigation.
        _navigateAction?.Invoke("VipCenter");
    }

    /// <summary>
    /// AllowConcurrentExecutions = false keeps the command from starting again while a refresh is
    /// in progress.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RefreshStatusAsync()
    {
        IsRefreshingStatus = true;
        RefreshStatusText = L("正在刷新...", "يېڭىلاۋاتىدۇ...");
        try
        {
            // Any exception from the refresh is caught below and shown as a retry message; the
            // membership properties are re-raised only on success.
            await _auth.RefreshUserAsync();
            NotifyMembershipProperties();
            RefreshStatusText = L("状态已刷新", "ھالەت يېڭىلاندى");
        }
        catch
        {
            RefreshStatusText = L("刷新失败，请稍后重试", "يېڭىلاش مەغلۇپ بولدى، بىر دەمدىن كېيىن قايتا سىناڭ");
        }
        finally
        {
            // Clears the busy flag on both success and failure.
            IsRefreshingStatus = false;
        }
    }

    /// <summary>
    /// Public so other code can push fresh user data to this page after it changes the current
    /// user.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(nameof(User));
        OnPropertyChanged(nameof(Username));
        OnPropertyChanged(nameof(UserInitial));
        OnPropertyChanged(nameof(Phone));
        OnPropertyChanged(nameof(Role));
        OnPropertyChanged(nameof(VipStatus));
        OnPropertyChanged(nameof(VipExpire));
        OnPropertyChanged(nameof(SvipStatus));
        OnPropertyChanged(nameof(SvipExpire));
        OnPropertyChanged(nameof(ExportPassStatus));
        OnPropertyChanged(nameof(ExportPassExpire));
        OnPropertyChanged(nameof(VipDays));
        OnPropertyChanged(nameof(VipWarn));
        OnPropertyChanged(nameof(HasAvatar));
        OnPropertyChanged(nameof(AvatarUrl));
        OnPropertyChanged(nameof(AvatarImageSource));
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckForUpdateAsync()
    {
        if (_updateSvc == null) return;

        IsCheckingUpdate = true;
        UpdateCheckText = L("正在检查...", "تەكشۈرۈلىۋاتىدۇ...");
        // Resets the earlier result before checking, so a failed check leaves nothing to download.
        UpdateCheckHasNew = false;
        _latestUpdate = null;

        UpdateInfo? update = null;
        try
        {
            // Exceptions are swallowed here, so update stays null and the text below is built from
            // LastError.
            update = await _updateSvc.CheckForUpdateAsync();
        }
        catch
        {
        }

        IsCheckingUpdate = false;

        if (update is not null)
        {
            _latestUpdate = update;
            UpdateCheckHasNew = true;
            UpdateCheckText = L("发现新版本 " + update.Version + "，请点击下载", "يېڭى نەشرى " + update.Version + " بايقالدى، چۈشۈرۈش كەرەك");
            return;
        }

        // A null result with an empty LastError is shown as already up to date; otherwise
        // LastError is appended to the failure text.
        UpdateCheckText = string.IsNullOrWhiteSpace(_updateSvc.LastError)
            ? L("当前已是最新版本", "هازىر ئەڭ يېڭى نەشرى ئىكەن")
            : L("检查更新失败：" + _updateSvc.LastError, "سىناق ياسىغۇچى مەغلۇپ بولدى: " + _updateSvc.LastError);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DownloadUpdateAsync()
    {
        if (_updateSvc == null || _latestUpdate == null) return;

        // The checking flag doubles as the busy indicator during a download.
        IsCheckingUpdate = true;
        UpdateCheckText = L("开始下载...", "چۈشۈرۈش باشلاندى...");

        // Each report is sent to the UI dispatcher, and Percent is rounded with format "0", so
        // 42.6 shows as "43%"; Detail is appended only when it has text.
        var progress = new Progress<UpdateDownloadProgress>(p =>
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateCheckText = string.IsNullOrWhiteSpace(p.Detail)
                    ? L("下载中 " + p.Percent.ToString("0") + "%", "چۈشۈرۈۋاتىدۇ " + p.Percent.ToString("0") + "%")
                    : L("下载中 " + p.Percent.ToString("0") + "%" + "  " + p.Detail, "چۈشۈرۈۋاتىدۇ " + p.Percent.ToString("0") + "%" + "  " + p.Detail);
            });
        });

        // A null path means the download failed, and the LastError fallback below handles it.
        var filePath = await _updateSvc.DownloadUpdateDetailedAsync(_latestUpdate, progress);
        IsCheckingUpdate = false;

        if (filePath != null)
        {
            UpdateCheckText = L("正在启动安装程序...", "قاچيلاش پروگرامىنى قوزغۇۋاتىدۇ...");
            // When ApplyUpdate returns true, the "starting installer" text stays shown; only a
            // false result replaces it with the failure message.
            if (!_updateSvc.ApplyUpdate(filePath))
            {
                var applyMessages = string.IsNullOrWhiteSpace(_updateSvc.LastError)
                    ? L("请稍后重试", "بىر دەمدىن كېيىن قايتا سىناڭ")
                    : _updateSvc.LastError;
                UpdateCheckText = L("安装失败：" + applyMessages, "قاچيلاش مەغلۇپ بولدى: " + applyMessages);
            }
            return;
        }

        var downloadMessages = string.IsNullOrWhiteSpace(_updateSvc.LastError)
            ? L("请稍后重试", "بىر دەمدىن كېيىن قايتا سىناڭ")
            : _updateSvc.LastError;
        UpdateCheckText = L("下载失败：" + downloadMessages, "چۈشۈرۈش مەغلۇپ بولدى: " + downloadMessages);
    }

    [RelayCommand]
    private void OpenWindowsSound()
    {
        try
        {
            // Opens the Windows Sound control panel with the Recording tab selected; a failure to
            // start is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "control.exe",
                Arguments = "mmsys.cpl,,1",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task SendPasswordSmsCodeAsync()
    {
        // Blocks a resend while a send or a cooldown is running.
        if (!CanSendSmsCode || IsSendingSmsCode) return;
        // The code goes to the phone number stored on the profile, not to a number the user types.
        var phone = User?.Phone?.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            PasswordSuccess = false;
            PasswordMessage = L("当前账号未绑定手机号", "بۇ ھېسابات تېلېفون نومۇرى باغلانمىغان");
            return;
        }

        IsSendingSmsCode = true;
        OnPropertyChanged(nameof(SmsCodeButtonText));
        try
        {
            var result = await _api.SendPasswordResetSmsCodeAsync(phone);
            if (!result.Success)
            {
                PasswordSuccess = false;
                PasswordMessage = result.Error ?? L("短信发送失败", "قىسقا ئۇچۇر ئەۋەتىش مەغلۇپ بولدى");
                return;
            }

            PasswordSuccess = true;
            PasswordMessage = L("验证码已发送到当前手机号", "دەلىللەش كودى نۆۋەتتىكى تېلېفون نومۇرىغا ئەۋەتىلدى");
            // The countdown is awaited inside the try, so IsSendingSmsCode stays true for the
            // whole 60 seconds; the button still shows the countdown because it has the higher
            // priority.
            await StartSmsCodeCountdownAsync();
        }
        finally
        {
            IsSendingSmsCode = false;
            OnPropertyChanged(nameof(SmsCodeButtonText));
        }
    }

    /// <summary>
    /// Counts down in 60 one-second steps, showing "60秒" through "1秒", then clears the text and
    /// allows sending again.
    /// </summary>
    private async Task StartSmsCodeCountdownAsync()
    {
        CanSendSmsCode = false;
        const int seconds = 60;
        for (var remaining = seconds; remaining > 0; remaining--)
        {
            SmsCodeCountdownText = $"{remaining}秒";
            OnPropertyChanged(nameof(SmsCodeButtonText));
            await Task.Delay(1000);
        }

        SmsCodeCountdownText = "";
        CanSendSmsCode = true;
        OnPropertyChanged(nameof(SmsCodeButtonText));
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // Checks run in a fixed order: code of at least 4 characters after trimming, password of
        // at least 6 characters without trimming, matching confirmation, then a signed-in user.
        if (string.IsNullOrWhiteSpace(SmsCode) || SmsCode.Trim().Length < 4)
        {
            PasswordMessage = L("请输入短信验证码", "قىسقا ئۇچۇر دەلىللەش كودىنى كىرگۈزۈڭ");
            PasswordSuccess = false;
            return;
        }
        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 6)
        {
            PasswordMessage = L("新密码至少6位", "يېڭى پارول ئەڭ ئازى بىلەن 6 خانىدىن تەركىب تاپىدۇ");
            PasswordSuccess = false;
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            PasswordMessage = L("两次输入的密码不一致", "ئىككى قېتىم كىرگۈزۈلگەن پارول ماس كەلمەيدۇ");
            PasswordSuccess = false;
            return;
        }
        if (User == null) { PasswordMessage = L("请先登录", "ئالدى بىلەن تىزىمغا كىرىڭ"); PasswordSuccess = false; return; }

        IsChangingPassword = true;
        PasswordMessage = "";
        // The new password and the trimmed SMS code go through the same profile-update call used
        // for renaming.
        var result = await _api.UpdateProfileAsync(User.Id, _auth.LoginToken ?? "",
            password: NewPassword, smsCode: SmsCode.Trim());
        IsChangingPassword = false;

        if (result.Success)
        {
            PasswordSuccess = true;
            PasswordMessage = L("密码修改成功，下次登录请使用新密码", "پارول مۇۋەپپەقىيەتلىك ئۆزگەرتىلدى، كېيىنكى قېتىم تىزىمغا كىرگەندە يېڭى پارول ئىشلىتىڭ");
            // The inputs are cleared only on success; after a failure they stay filled so the user
            // can retry.
            OldPassword = "";
            NewPassword = "";
            ConfirmPassword = "";
            SmsCode = "";
        }
        else
        {
            PasswordSuccess = false;
            PasswordMessage = result.Error ?? L("修改失败", "ئۆزگەرتىش مەغلۇپ بولدى");
        }
    }

    /// <summary>
    /// Chooses between the two prepared strings by the current language at read time.
    /// </summary>
    private string L(string zh, string ug) => IsUyghur ? ug : zh;

    public void ApplyLanguage()
    {
        // An empty property name tells WPF that every property changed, so each localized string
        // and layout property is read again.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// In Chinese mode it returns the text, or "未开通" when the text is null. In Uyghur mode, blank
    /// text gives the Uyghur "not opened" label, and anything else has known Chinese words replaced
    /// in place, so "剩余30天" becomes the Uyghur words for remaining and days around "30".
    /// </summary>
    private string L(string? text)
    {
        if (!IsUyghur) return text ?? "未开通";
        if (string.IsNullOrWhiteSpace(text)) return "ئېچىلمىغان";
        return text
            .Replace("未开通", "ئېچىلمىغان")
            .Replace("已过期", "ۋاقتى ئۆتتى")
            .Replace("永久", "مەڭگۈلۈك")
            .Replace("到期", "ۋاقتى توشىدۇ")
            .Replace("剩余", "قالدى")
            .Replace("天", "كۈن");
    }

    /// <summary>
    /// The generator calls these hooks after the value changes, so the combined button label
    /// follows the sending flag and the countdown.
    /// </summary>
    partial void OnIsSendingSmsCodeChanged(bool value)
        => OnPropertyChanged(nameof(SmsCodeButtonText));

    partial void OnSmsCodeCountdownTextChanged(string value)
        => OnPropertyChanged(nameof(SmsCodeButtonText));
}
