/*
 * View model for the settings page, which is bound from WPF and holds all its state and commands.
 * The constructor copies persisted values from SettingsService into generated observable
 * properties. Changes then flow back either at once, through the generated On*Changed hooks, or in
 * a batch through Save. The language index drives every localized string and right-to-left layout
 * property through LText. After the language changes, NotifyLanguageChanged must re-raise each of
 * those properties so bindings refresh. Tool checks and installs run asynchronously and report
 * back through the status properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariNia.Services;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Timers;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace BrariNia.ViewModels;

public partial class SettingsPageViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    /// <summary>
    /// 0 means Chinese and 1 means Uyghur; LanguageToIndex and IndexToLanguage convert between this
    /// index and the stored language string.
    /// </summary>
    private int _selectedLanguageIndex;
    /// <summary>
    /// Stays false until the constructor finishes, so a language index set during setup is never
    /// pushed back into the settings service.
    /// </summary>
    private bool _canApplyLanguage;

    /// <summary>
    /// Each field below gets a generated public property; assigning that property raises change
    /// notification and calls the matching On*Changed hook, while assigning the field directly does
    /// neither.
    /// </summary>
    [ObservableProperty] private string _backendHost;
    [ObservableProperty] private int _backendPort;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _autoStart;
    [ObservableProperty] private bool _videoProcessingEnabled;
    [ObservableProperty] private string _savedMsg = "";
    [ObservableProperty] private string _ffmpegStatus = "";
    [ObservableProperty] private string _ffmpegPath = "";
    [ObservableProperty] private bool _ffmpegOk;
    [ObservableProperty] private bool _ffmpegChecking;
    [ObservableProperty] private string _virtualCableStatus = "";
    [ObservableProperty] private string _virtualCameraStatus = "";

    /// <summary>
    /// Raised by SaveAndClose after saving so the hosting view can close itself.
    /// </summary>
    public event Action? CloseRequested;

    public string BackendSectionTitle => LText("后端 URL", "ئارقا سۇپا URL");
    public string BackendHelpText => Ui.BackendHelp;
    public string BackendPreviewText => Ui.BackendPreviewPrefix + BuildApiUrl();
    public string BackendApiText =>
        LText("当前请求：", "Current request:") + Environment.NewLine + BuildApiUrl();
    public string RestoreDefaultBackendText => Ui.RestoreDefault;
    /// <summary>
    /// Text-box adapter for BackendPort: " 8080 " is trimmed and sets 8080, while blank or
    /// non-numeric input is ignored and the previous port stays. No range check is done here; Save
    /// normalizes the value later.
    /// </summary>
    public string BackendPortText
    {
        get => BackendPort.ToString();
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            if (int.TryParse(value.Trim(), out var port))
                BackendPort = port;
        }
    }
    /// <summary>
    /// The equality check and the SetProperty check both stop repeat assignments before they
    /// re-notify every localized property or reapply the language.
    /// </summary>
    public int SelectedLanguageIndex
    {
        get => _selectedLanguageIndex;
        set
        {
            if (_selectedLanguageIndex == value)
                return;
            if (!SetProperty(ref _selectedLanguageIndex, value))
                return;
            OnPropertyChanged(nameof(IsUyghurLanguage));
            NotifyLanguageChanged();
            if (_canApplyLanguage)
                ApplyLanguageIndex(value);
        }
    }
    public bool IsUyghurLanguage => SelectedLanguageIndex == 1;
    /// <summary>
    /// Uyghur switches the page to right-to-left and uses different text rendering modes; the
    /// alignment, dock and margin properties below mirror the layout to match.
    /// </summary>
    public string SettingsFlowDirection =>
        IsUyghurLanguage ? "RightToLeft" : "LeftToRight";
    public TextFormattingMode SettingsTextFormattingMode =>
        IsUyghurLanguage ? TextFormattingMode.Ideal : TextFormattingMode.Display;
    public TextHintingMode SettingsTextHintingMode =>
        IsUyghurLanguage ? TextHintingMode.Animated : TextHintingMode.Fixed;
    public TextRenderingMode SettingsTextRenderingMode =>
        IsUyghurLanguage ? TextRenderingMode.Auto : TextRenderingMode.ClearType;
    public TextAlignment SettingsTextAlignment => TextAlignment.Left;
    public System.Windows.HorizontalAlignment SettingsContentAlignment =>
        IsUyghurLanguage
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
    public Dock SettingsActionDock =>
        IsUyghurLanguage ? Dock.Left : Dock.Right;
    /// <summary>
    /// The 18-unit gap is kept on the side facing the row's action control, which moves to the left
    /// in right-to-left mode.
    /// </summary>
    public Thickness SettingsRowTextMargin =>
        IsUyghurLanguage
            ? new Thickness(18, 0, 0, 0)
            : new Thickness(0, 0, 18, 0);
    public System.Windows.HorizontalAlignment SettingsFooterAlignment =>
        IsUyghurLanguage
            ? System.Windows.HorizontalAlignment.Left
            : System.Windows.HorizontalAlignment.Right;
    public string LanguageLabel => LText("语言", "تىل");
    public string ChineseLanguageText => LText("中文", "中文");
    public string UyghurLanguageText => "ئۇيغۇچە";
    public string SettingsTitle => LText("设置", "تەڭشەكلەر");
    public string AppBehaviorTitle => LText("应用行为", "پروگراممىسىنىڭ قائىدىسى");
    public string StartupAutoLabel => LText("开机自启", "باشلانغۇچتىن ئۆزلۈكىدىن قوزغىتىش");
    public string StartupAutoNote => LText("登录 Windows 后自动打开 DRADEREX LiveAssist。", "Windows كىرگەندىن كېيىن ئۆزلۈكىدىن Draderex جانلىق مۇلازىمەت بەلگىسىنى ئاچىدۇ.");
    public string StartupOpenLabel => LText("启动自动开启", "ئاچ");
    public string StartupCloseLabel => LText("关闭回到托盘", "تاقىغاندا تېپسى چەككە قايتىپ كېلىدۇ");
    public string VideoProcessLabel => LText("视频处理", "سىن ئاۋاز بىر تەرەپ قىلىش");
    public string VideoProcessNote => LText("默认开启；虚拟摄像头、播放器定位、FFmpeg 视频处理会随之启停。Ctrl+Shift+V 可临时切换。", "كۆڭۈلدىكى تاللاش ئوچۇقلۇق; مەخپىي كامېرا، ئۇچۇرغا ئېلىنغان ئۇچۇر ۋە FFmpeg سىن بىر تەرەپ قىلىش ماسلىشىپ مېخانىكىسى ئۈزۈلدۈريمىز. ctrl+shift+v سەل سەل توختىتىش.");
    public string MinimizeToTrayNote => LText("主窗口关闭按钮改为最小化到系统托盘，队列和监听继续运行。", "بېشى كۆزنەكلەنگەن تۈگمە تاقاش سىستېما تاقاشكا قوزغىتىلىدىكى كىچىكلەتتىلىدۇ، ئۇچۇرلار قولايلىقىدا ۋە ئاڭلاش داۋاملاىدۇ.");
    public string WindowsSoundTitle => LText("Windows 声音", "ۋىندوزى ئاۋاز");
    public string OpenText => LText("打开", "ئاچ");
    public string DriverToolsTitle => LText("驱动与工具", "ھەيدەۋچى ۋە قۇرال");
    public string VirtualCableTitle => LText("Virtual Audio Cable 虚拟声卡", "سۈنئىي ئاۋاز سىمى سۈنئىي ئاۋاز پولوتى");
    public string VirtualCableNote => "约 7 MB，虚拟音频输出的静默原因通常在驱动层。";
    public string InstallText => LText("安装", "قاچىلاش");
    public string FfmpegTitle => "FFmpeg";
    public string FfmpegNote => LText("静态 build 约 9 MB，支持视频剪切编码与音视频对齐。", "توختاش قۇرۇش تەخمىنەن 9 مەگابايت، سىن تىلىش كودلىشەش ۋە سىن بىر تەرەپ قىلىشنى قوللايدۇ.");
    public string CheckText => LText("检测", "تەكشۈرۈش");
    public string OpenFolderText => LText("打开目录", "قىسقۇچنى ئاچ");
    public string VirtualCameraTitle => "DRADEREX VirtualCam.dll";
    public string VirtualCameraNote => LText("DRADEREX 虚拟摄像头（优先于 OBS）。带 gpu / cpu 双 decode 路径；建议装官方音频 CPU build。", "Draderex سۈنئىي كامېرا (OBS دىن يۇقىرى) پاراللېل كىرىشتۈرۈش يولى. ئۆزگەرتىش: GPU / CPU + ئىككى تەرەپلىمە دېكودلىغۇچ.");
    public string RepairText => LText("修复", "ئوڭشا");
    public string LocalSettingsNote =>
        LText("本地设置保存在当前程序目录的 settings.json。", "يەرلىك تەڭشەكلەر نۆۋەتتىكى پروگرامما ئۇچۇرلىرىنىڭ settings.json دە ساقلىنىدۇ.");
    public string RestoreDefaultsText => LText("还原默认值", "كۆڭۈلدىكى قىممەتنى ئەسلىگە قايتۇر");
    public string SaveSettingsText => LText("保存设置", "تەڭشەكلەرنى ساقلا");
    public string BackendHostLabel => LText("后端主机", "ئارقا پىروگرامما باش مېخانىكىسى");
    public string BackendPortLabel => LText("端口", "پورت");
    public string SaveConfigText => LText("保存配置", "تەڭشەكلەرنى ساقلا");
    public string MinimizeToTrayLabel => LText("关闭按钮时最小化到托盘", "تاقاش كۇنۇپكىسىدا سىستېما تاختىسىغا كىچىكلىتىش");
    public FontFamily SettingsLabelFontFamily => IsUyghurLanguage
        ? LanguageSwitchService.UyghurBoldFont
        : LanguageSwitchService.ChineseFont;
    public FontWeight SettingsLabelFontWeight =>
        IsUyghurLanguage ? FontWeights.Normal : FontWeights.SemiBold;
    public FontFamily SettingsTextFontFamily => IsUyghurLanguage
        ? LanguageSwitchService.UyghurFont
        : LanguageSwitchService.ChineseFont;
    public FontFamily SelectedLanguageFontFamily => SettingsTextFontFamily;

    /// <summary>
    /// Fields are assigned directly rather than through the generated properties, so none of the
    /// On*Changed hooks run and nothing is saved or written to the registry while the page is being
    /// built.
    /// </summary>
    public SettingsPageViewModel(SettingsService settings)
    {
        _settings = settings;

        _backendHost = settings.Settings.BackendHost;
        _backendPort = settings.Settings.BackendPort;
        _minimizeToTray = settings.Settings.MinimizeToTray;
        _autoStart = settings.Settings.AutoStart;
        _videoProcessingEnabled = settings.Settings.VideoProcessingEnabled;
        _selectedLanguageIndex = LanguageToIndex(settings.Settings.Language);
        _ffmpegStatus = LText("未检测", "تەكشۈرۈلمىدى");
        _virtualCableStatus = LText("未检测", "تەكشۈرۈلمىدى");
        // Registration is checked synchronously here, while the FFmpeg and cable statuses stay
        // "not checked" until the user runs those commands.
        _virtualCameraStatus = VirtualCameraRepairService.IsRegistered(null)
            ? LText("已注册", "تىزىمغا كىرگۈزۈلگەن")
            : LText("未注册", "تىزىمغا كىرگۈزۈلمىگەن");
        _canApplyLanguage = true;
    }

    /// <summary>
    /// Every property that depends on LText or IsUyghurLanguage must be listed here; a new
    /// localized property left off the list keeps its old language until ApplyLanguage raises its
    /// all-properties notification.
    /// </summary>
    private void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(BackendSectionTitle));
        OnPropertyChanged(nameof(BackendHelpText));
        OnPropertyChanged(nameof(BackendPreviewText));
        OnPropertyChanged(nameof(BackendApiText));
        OnPropertyChanged(nameof(RestoreDefaultBackendText));
        OnPropertyChanged(nameof(SettingsFlowDirection));
        OnPropertyChanged(nameof(SettingsTextFormattingMode));
        OnPropertyChanged(nameof(SettingsTextHintingMode));
        OnPropertyChanged(nameof(SettingsTextRenderingMode));
        OnPropertyChanged(nameof(SettingsTextAlignment));
        OnPropertyChanged(nameof(SettingsContentAlignment));
        OnPropertyChanged(nameof(SettingsActionDock));
        OnPropertyChanged(nameof(SettingsRowTextMargin));
        OnPropertyChanged(nameof(SettingsFooterAlignment));
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(ChineseLanguageText));
        OnPropertyChanged(nameof(UyghurLanguageText));
        OnPropertyChanged(nameof(SettingsTitle));
        OnPropertyChanged(nameof(AppBehaviorTitle));
        OnPropertyChanged(nameof(StartupAutoLabel));
        OnPropertyChanged(nameof(StartupAutoNote));
        OnPropertyChanged(nameof(StartupOpenLabel));
        OnPropertyChanged(nameof(StartupCloseLabel));
        OnPropertyChanged(nameof(VideoProcessLabel));
        OnPropertyChanged(nameof(VideoProcessNote));
        OnPropertyChanged(nameof(MinimizeToTrayNote));
        OnPropertyChanged(nameof(WindowsSoundTitle));
        OnPropertyChanged(nameof(OpenText));
        OnPropertyChanged(nameof(DriverToolsTitle));
        OnPropertyChanged(nameof(VirtualCableTitle));
        OnPropertyChanged(nameof(VirtualCableNote));
        OnPropertyChanged(nameof(InstallText));
        OnPropertyChanged(nameof(FfmpegTitle));
        OnPropertyChanged(nameof(FfmpegNote));
        OnPropertyChanged(nameof(CheckText));
        OnPropertyChanged(nameof(OpenFolderText));
        OnPropertyChanged(nameof(VirtualCameraTitle));
        OnPropertyChanged(nameof(VirtualCameraNote));
        OnPropertyChanged(nameof(RepairText));
        OnPropertyChanged(nameof(LocalSettingsNote));
        OnPropertyChanged(nameof(RestoreDefaultsText));
        OnPropertyChanged(nameof(SaveSettingsText));
        OnPropertyChanged(nameof(BackendHostLabel));
        OnPropertyChanged(nameof(BackendPortLabel));
        OnPropertyChanged(nameof(SaveConfigText));
        OnPropertyChanged(nameof(MinimizeToTrayLabel));
        OnPropertyChanged(nameof(SettingsLabelFontFamily));
        OnPropertyChanged(nameof(SettingsLabelFontWeight));
        OnPropertyChanged(nameof(SettingsTextFontFamily));
        OnPropertyChanged(nameof(SelectedLanguageFontFamily));
    }

    /// <summary>
    /// Indices other than 0 and 1 are ignored. If the stored language already matches
    /// (case-insensitively), nothing is reapplied, so selecting the current language is a no-op.
    /// </summary>
    private void ApplyLanguageIndex(int index)
    {
        if (index is not (0 or 1))
            return;
        var language = IndexToLanguage(index);
        if (string.Equals(_settings.Settings.Language, language, StringComparison.OrdinalIgnoreCase))
            return;

        LanguageSwitchService.ApplyLanguage(_settings, language);
    }

    /// <summary>
    /// Only the Uyghur constant maps to 1; null, empty or any other value falls back to 0, which is
    /// Chinese.
    /// </summary>
    private static int LanguageToIndex(string? language)
    {
        return string.Equals(
            language,
            LanguageSwitchService.UyghurLanguage,
            StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;
    }

    private static string IndexToLanguage(int index)
    {
        return index switch
        {
            1 => LanguageSwitchService.UyghurLanguage,
            _ => LanguageSwitchService.ChineseLanguage
        };
    }

    [RelayCommand]
    private void SelectLanguage(string? language)
    {
        SelectedLanguageIndex = string.Equals(
            language,
            LanguageSwitchService.UyghurLanguage,
            StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;
    }

    // ============================================================
    // Commands
    // ============================================================

    [RelayCommand]
    private void CheckFfmpeg()
    {
        // The busy state is set on the UI thread before the search starts, so the view shows
        // progress at once.
        FfmpegChecking = true;
        FfmpegStatus = LText("检测中...", "تەكشۈرۈۋاتىدۇ...");
        FfmpegPath = "";
        FfmpegOk = false;

        // The tool search runs on a thread-pool thread, and its results are marshalled back
        // through the dispatcher because the bound properties must change on the UI thread.
        Task.Run(() =>
        {
            var result = VideoProcessViewModel.FindToolPath();
            Application.Current.Dispatcher.Invoke(() =>
            {
                FfmpegChecking = false;
                if (result != null)
                {
                    FfmpegOk = true;
                    // A result of "tools" is displayed as the in-process static library label
                    // instead of a path; any other non-null result is shown as the found path.
                    FfmpegPath = result == "tools"
                        ? LText("进程内 FFmpeg 静态库", "جەريان ئىچىدىكى FFmpeg توختام تەكشۈرۈلۈش")
                        : result;
                    FfmpegStatus = LText("可用", "ئىشلەتكىلى بولىدۇ");
                }
                else
                {
                    FfmpegOk = false;
                    FfmpegPath = "";
                    FfmpegStatus = LText("未检测到", "تاپالمىدى");
                }
            });
        });
    }

    [RelayCommand]
    private void OpenFfmpegFolder()
    {
        var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffmpeg");
        // CreateDirectory does nothing if the folder already exists; calling it first lets the
        // shell open the folder even before any tools have been placed there.
        Directory.CreateDirectory(dir);
        Process.Start(new ProcessStartInfo
        {
            FileName = dir,
            UseShellExecute = true
        });
    }

    [RelayCommand]
    private async Task InstallVirtualCable()
    {
        try
        {
            var basedir = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates are checked in this order, and the first one found is used; the first
            // item of each pair is only the label shown in the status.
            var possible = new[]
            {
                ("VBCABLE_Driver_Pack45", Path.Combine(basedir, "tools", "vbcable", "VBCABLE_Setup_x64.exe")),
                ("官方安装器", Path.Combine(basedir, "tools", "vbcable", "VBCABLE_Driver_Pack45", "VBCABLE_Setup_x64.exe"))
            };

            // If neither installer file is on disk, the command reports an incomplete toolkit and
            // launches nothing.
            if (!possible.Any(item => File.Exists(item.Item2)))
            {
                VirtualCableStatus = LText("工具包不完整", "قورال بوغچىسى تولۇق ئەمەس");
                return;
            }

            // Take(1) means at most one installer is run, even when both paths exist.
            foreach (var item in possible.Where(item => File.Exists(item.Item2)).Take(1))
            {
                VirtualCableStatus = LText("启动安装器： " + item.Item1, item.Item1 + " قاچىلاشنى باشلاڭ");
                // The "runas" verb with shell execute asks Windows for elevation; if the user
                // declines, Process.Start throws, and the catch below reports the install as
                // failed.
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = item.Item2,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal
                });

                if (proc == null)
                    throw new InvalidOperationException("无法启动安装器： " + item.Item1);
                // The command stays busy until the installer process exits, so the final status
                // appears only after installation ends.
                await proc.WaitForExitAsync();
            }

            VirtualCableStatus = LText("安装过程已结束，必要时重启系统", "قاچىلاش جەريانى ئاخىرلاشتى، لازىم بولغاندا سىستېمىنى قايتا قوزغىتىڭ");
        }
        catch
        {
            VirtualCableStatus = LText("安装失败", "قاچىلاش مەغلۇپ بولدى");
        }
    }

    [RelayCommand]
    private async Task RepairVirtualCamera()
    {
        VirtualCameraStatus = LText("修复中...", "ئوڭشالماقتا...");
        // The current UI language is passed to the repair service, and the returned Detail text
        // replaces the in-progress status as-is.
        var result = await VirtualCameraRepairService.RepairAsync(IsUyghurLanguage
            ? LanguageSwitchService.UyghurLanguage
            : LanguageSwitchService.ChineseLanguage);

        VirtualCameraStatus = result.Detail;
    }

    [RelayCommand]
    private void RestoreDefaultBackend()
    {
        // Both assignments go through the generated properties, which refresh the URL preview
        // before Save normalizes and persists the values.
        BackendHost = Ui.DefaultBackendHost;
        BackendPort = SettingsService.DefaultBackendPort;
        Save();
    }

    /// <summary>
    /// Re-raises every backend-derived property; the section title, help and button texts are
    /// included so they also refresh after the host or port changes.
    /// </summary>
    private void UpdateBackendPreview()
    {
        OnPropertyChanged(nameof(BackendPortText));
        OnPropertyChanged(nameof(BackendPreviewText));
        OnPropertyChanged(nameof(BackendApiText));
        OnPropertyChanged(nameof(BackendHelpText));
        OnPropertyChanged(nameof(BackendSectionTitle));
        OnPropertyChanged(nameof(RestoreDefaultBackendText));
    }

    [RelayCommand]
    private void ResetDefaults()
    {
        // Each assignment that changes a value triggers its On*Changed hook, which saves at once;
        // setting AutoStart to false also removes the registry Run entry. The backend endpoint and
        // the language are left unchanged.
        MinimizeToTray = true;
        AutoStart = false;
        VideoProcessingEnabled = true;
        SavedMsg = LText("已还原默认值", "كۆڭۈلدىكى قىممەتكە قايتۇرۇلدى");
    }

    private string BuildApiUrl()
    {
        var (host, port) = SettingsService.NormalizeBackendEndpoint(BackendHost, BackendPort);
        return port == 80
            ? $"http://{host}"
            : port == 443
                ? $"https://{host}"
                : $"http://{host}:{port}";
    }

    [RelayCommand]
    private void SaveAndClose()
    {
        // Runs the generated command for Save, so the save is finished synchronously before
        // CloseRequested is raised.
        SaveCommand.Execute(null);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Save()
    {
        // The normalized values are written back through the properties, so the text boxes and
        // preview show exactly what gets persisted.
        var (host, port) = SettingsService.NormalizeBackendEndpoint(BackendHost, BackendPort);
        BackendHost = host;
        BackendPort = port;

        _settings.Settings.BackendHost = BackendHost.Trim();
        _settings.Settings.BackendPort = BackendPort;
        _settings.Settings.MinimizeToTray = MinimizeToTray;
        _settings.Settings.AutoStart = AutoStart;
        _settings.Settings.VideoProcessingEnabled = VideoProcessingEnabled;

        // The registry is updated before the settings file is written; ApplyAutoStart swallows its
        // own errors, so a registry failure does not stop the save.
        ApplyAutoStart(AutoStart);

        _settings.SaveSettings();
        SavedMsg = LText("✓ 已保存", "✓ ساقلاندى");

        // A one-shot 2.5-second timer clears the "saved" message. Its Elapsed event fires on a
        // thread-pool thread, so the reset is posted to the dispatcher, and the timer disposes
        // itself in the finally block.
        var t = new System.Timers.Timer(2500) { AutoReset = false };
        t.Elapsed += (_, _) =>
        {
            try
            {
                // The cast gives the assignment lambda the concrete delegate type that
                // Dispatcher.BeginInvoke needs, since an untyped lambda cannot be passed as
                // Delegate.
                Application.Current.Dispatcher.BeginInvoke((Func<string>)(() => SavedMsg = ""));
            }
            finally
            {
                t.Dispose();
            }
        };
        t.Start();
    }

    private static void ApplyAutoStart(bool enabled)
    {
        try
        {
            // Uses the current user's Run key, so no elevation is needed; CreateSubKey opens the
            // key if it already exists.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            if (key == null)
                return;

            // The path is stored in quotes so a path containing spaces launches correctly. When
            // auto-start is off, or the process path is unknown, the value is deleted instead, and
            // a missing value is not an error.
            if (enabled && !string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                key.SetValue("BrariNia", "\"" + Environment.ProcessPath + "\"");
            }
            else
            {
                key.DeleteValue("BrariNia", throwOnMissingValue: false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Generated hook; it runs only when the value actually changes, and on every keystroke if the
    /// host box updates its binding per keystroke.
    /// </summary>
    partial void OnBackendHostChanged(string value)
    {
        UpdateBackendPreview();
    }

    /// <summary>
    /// Raises BackendPortText here as well, so the text box shows the port after Save normalizes
    /// it.
    /// </summary>
    partial void OnBackendPortChanged(int value)
    {
        OnPropertyChanged(nameof(BackendPortText));
        UpdateBackendPreview();
    }

    /// <summary>
    /// Toggles are persisted immediately, without waiting for Save, so they survive even if the
    /// page is closed without saving.
    /// </summary>
    partial void OnMinimizeToTrayChanged(bool value)
    {
        _settings.Settings.MinimizeToTray = value;
        _settings.SaveSettings();
    }

    /// <summary>
    /// Auto-start changes update the registry Run entry at once, as well as the settings file.
    /// </summary>
    partial void OnAutoStartChanged(bool value)
    {
        _settings.Settings.AutoStart = value;
        ApplyAutoStart(value);
        _settings.SaveSettings();
    }

    partial void OnVideoProcessingEnabledChanged(bool value)
    {
        _settings.Settings.VideoProcessingEnabled = value;
        _settings.SaveSettings();
    }

    /// <summary>
    /// Chooses by the current index at read time, which is why language-dependent properties need
    /// explicit re-notification.
    /// </summary>
    private string LText(string zh, string ug) => IsUyghurLanguage ? ug : zh;

    /// <summary>
    /// Resyncs from the stored language by writing the field directly, so ApplyLanguageIndex is not
    /// run again. It then raises the named properties, followed by an empty-name notification,
    /// which WPF treats as "all properties changed".
    /// </summary>
    public void ApplyLanguage()
    {
        var normalized = LanguageToIndex(_settings.Settings.Language);
        if (_selectedLanguageIndex != normalized)
        {
            _selectedLanguageIndex = normalized;
            OnPropertyChanged(nameof(SelectedLanguageIndex));
        }

        NotifyLanguageChanged();
        OnPropertyChanged(string.Empty);
    }
}
