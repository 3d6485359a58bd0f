/*
 * Holds the camera assistant's state: the chosen source mode, the camera list, a video playlist,
 * and a phone session. The phone session is a server-registered ID plus two random tokens that
 * form the phone and desktop URLs. The page reports playback, disconnects and errors back through
 * the Set* methods. Every visible text is kept in Chinese and Uyghur and picked by IsUyghur when
 * read. Starting camera or phone output first passes EnsureCanStartOutput, and a one-second timer
 * refreshes the phone countdown and flags expiry.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows.Threading;
using BrariNia.Models;
using BrariNia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;

namespace BrariNia.ViewModels;

/// <summary>
/// 摄像头助手：相机、视频录播、手机三种互斥的画面来源，由页面送入虚拟摄像头。
/// 输出与壳层同一条会员规则：账号未过期、未封禁，且有试用、VIP、SVIP 或导出通行证。
/// </summary>
public partial class CameraAssistantViewModel : ObservableObject, IDisposable
{
    private enum SourceMode { Camera, Video, Phone }

    private readonly AuthService _auth;
    private readonly ApiService _api;
    private readonly SettingsService _settings;
    /// <summary>
    /// Ticks once a second while a phone session exists; it is started in CreatePhoneSessionAsync
    /// and stopped in EndPhoneSession.
    /// </summary>
    private readonly DispatcherTimer _phoneClock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Starts at Camera, the enum's first value.
    /// </summary>
    private SourceMode _mode;
    /// <summary>
    /// Both languages are stored so StatusText can switch language without the caller resending the
    /// message.
    /// </summary>
    private string _statusZh = string.Empty;
    private string _statusUg = string.Empty;
    private string _phoneState = string.Empty;
    /// <summary>
    /// Unix seconds; null means no known expiry.
    /// </summary>
    private long? _phoneExpiresAt;

    public CameraAssistantViewModel(AuthService auth, ApiService api, SettingsService settings, bool isUyghur)
    {
        _auth = auth;
        _api = api;
        _settings = settings;
        _isUyghur = isUyghur;
        _phoneOutputModes = CreatePhoneOutputModes();
        _selectedPhoneOutputMode = _phoneOutputModes[0];
        // Each tick re-sends the current state, or "expired" once the deadline passes, which also
        // refreshes the countdown text.
        _phoneClock.Tick += (_, _) => UpdatePhoneSessionStatus(IsPhoneSessionExpired ? "expired" : _phoneState);
        // Starts the async camera scan without awaiting it; errors end up in the status text.
        RefreshCamerasCommand.Execute(null);
    }

    [ObservableProperty]
    private bool _isUyghur;

    /// <summary>
    /// Radio-button style: only a true value changes the mode, and false is ignored.
    /// </summary>
    public bool IsCameraMode { get => _mode == SourceMode.Camera; set { if (value) SetMode(SourceMode.Camera); } }
    public bool IsVideoMode { get => _mode == SourceMode.Video; set { if (value) SetMode(SourceMode.Video); } }
    public bool IsPhoneMode { get => _mode == SourceMode.Phone; set { if (value) SetMode(SourceMode.Phone); } }

    /// <summary>
    /// Requires a signed-in user whose status is neither "expired" nor "banned" and whose access
    /// flag is on; a null user fails.
    /// </summary>
    public bool CanStartOutput =>
        _auth.CurrentUser is { Status: not ("expired" or "banned") } && _auth.CurrentUserHasActiveMainClientAccess;

    public string StatusText => L(_statusZh, _statusUg);
    public string PageTitle => L("摄像头助手", "كامېرا ياردەمچىسى");
    public string FullscreenText => L("全屏", "پۈتۈن ئېكران");
    public string ExitFullscreenText => L("退出全屏", "پۈتۈن ئېكراندىن چىقىش");
    public string RefreshCamerasText => L("刷新摄像头", "كامېرالارنى يېڭىلاش");
    public string CameraButtonText => IsCameraConnected ? L("断开相机", "كامېرانى ئۈزۈش") : L("连接相机", "كامېرانى ئۇلاش");
    public string AddVideosText => L("添加视频", "ۋىدېئو قوشۇش");
    public string LoopStateText => IsVideoLoopEnabled ? L("循环播放：开", "قايتا قويۇش: ئوچۇق") : L("循环播放：关", "قايتا قويۇش: تاقاق");
    public string PhoneSessionButtonText => HasPhoneSession ? L("重新生成二维码", "QR كودنى قايتا ھاسىللاش") : L("生成手机连接二维码", "يانفون ئۇلىنىش QR كودىنى ھاسىللاش");
    public System.Windows.HorizontalAlignment ContentAlignment =>
        IsUyghur ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;

    // 相机
    [ObservableProperty]
    private IReadOnlyList<CameraDeviceOption> _cameras = [];

    [ObservableProperty]
    private CameraDeviceOption? _selectedCamera;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CameraButtonText))]
    private bool _isCameraConnected;

    // 视频录播
    public ObservableCollection<VideoFileOption> Videos { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VideoFileName))]
    private VideoFileOption? _selectedVideoItem;

    [ObservableProperty]
    private string _selectedVideoPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LoopStateText))]
    private bool _isVideoLoopEnabled;

    [ObservableProperty]
    private bool _isVideoPlaying;

    public bool HasVideo => Videos.Count > 0;
    public string VideoFileName => SelectedVideoItem?.FileName ?? string.Empty;

    // 手机
    [ObservableProperty]
    private IReadOnlyList<CameraOutputModeOption> _phoneOutputModes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseHighQualityPhoneOutput))]
    private CameraOutputModeOption? _selectedPhoneOutputMode;

    [ObservableProperty]
    private string _phoneDesktopUrl = string.Empty;

    [ObservableProperty]
    private string _phoneUrl = string.Empty;

    [ObservableProperty]
    private byte[]? _phoneQrImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PhoneSessionButtonText))]
    private bool _hasPhoneSession;

    public bool UseHighQualityPhoneOutput => SelectedPhoneOutputMode?.IsHighQuality == true;
    /// <summary>
    /// With no expiry set the comparison is false, so only the "expired" state counts.
    /// </summary>
    public bool IsPhoneSessionExpired =>
        _phoneState == "expired" || _phoneExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public bool IsPhoneConnected => _phoneState == "connected" && !IsPhoneSessionExpired;

    /// <summary>
    /// Unknown states are shown as their raw text.
    /// </summary>
    public string PhoneConnectionStateText => _phoneState switch
    {
        "" => string.Empty,
        "waiting" => L("等待手机扫码连接", "يانفوننىڭ QR كودنى سىكانىرلاپ ئۇلىنىشىنى كۈتۈۋاتىدۇ"),
        "connected" => L("手机已连接", "يانفون ئۇلاندى"),
        "reconnecting" => L("手机正在重新连接", "يانفون قايتا ئۇلىنىۋاتىدۇ"),
        "expired" => L("会话已过期，请重新生成二维码", "ئۇلىنىش ۋاقتى ئۆتتى، QR كودنى قايتا ھاسىللاڭ"),
        "error" => L("手机连接出错", "يانفون ئۇلىنىشىدا خاتالىق كۆرۈلدى"),
        _ => _phoneState
    };

    /// <summary>
    /// Example: 3725 seconds left shows "剩余 1:02:05"; a past deadline clamps to 0:00:00.
    /// </summary>
    public string PhoneSessionRemainingText => _phoneExpiresAt is { } expiresAt
        ? L("剩余 ", "قالغان ۋاقىت ") + TimeSpan.FromSeconds(Math.Max(0, expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds())).ToString(@"h\:mm\:ss")
        : string.Empty;

    /// <summary>
    /// Returns false and sets a status message when output is not allowed; callers stop on false.
    /// </summary>
    public bool EnsureCanStartOutput()
    {
        if (CanStartOutput)
        {
            return true;
        }

        SetStatus("虚拟摄像头输出需要有效的试用或会员，请先到会员中心开通",
            "ۋىرتۇئال كامېرا چىقىرىشقا ئىناۋەتلىك سىناق ياكى ئەزالىق كېرەك، ئالدى بىلەن ئەزالار مەركىزىدە ئېچىڭ");
        return false;
    }

    public void SetStatus(string zh, string ug)
    {
        _statusZh = zh;
        _statusUg = ug;
        OnPropertyChanged(nameof(StatusText));
    }

    public void SetCameraDisconnected(string message)
    {
        IsCameraConnected = false;
        SetStatus("相机已断开：" + message, "كامېرا ئۈزۈلدى: " + message);
    }

    public void SetCameraPreviewError(string message) =>
        SetStatus("预览出错：" + message, "كۆرۈنۈشتە خاتالىق: " + message);

    public void SetVideoPlaying(bool playing) => IsVideoPlaying = playing;

    /// <summary>
    /// Selects nothing when the path is not in the list.
    /// </summary>
    public void SelectVideoPath(string path) =>
        SelectedVideoItem = Videos.FirstOrDefault(video => video.FilePath == path);

    /// <summary>列表中的下一个视频；到末尾时开启循环则回到第一个，否则为空。</summary>
    public string? GetNextVideoPath()
    {
        // With no selection, or a selection no longer in the list, IndexOf gives −1 and the next
        // item is the first.
        int next = (SelectedVideoItem is { } current ? Videos.IndexOf(current) : -1) + 1;
        // Example with three videos: index 2 gives 3, which wraps to 0 only with looping on and
        // otherwise returns null.
        if (next >= Videos.Count)
        {
            // An empty list returns null even with looping on, since Videos[0] would not exist.
            if (!IsVideoLoopEnabled || Videos.Count == 0)
            {
                return null;
            }

            next = 0;
        }

        return Videos[next].FilePath;
    }

    public bool RemoveSelectedVideo()
    {
        if (SelectedVideoItem is not { } item)
        {
            return false;
        }

        // Keeps the selection at the same position: removing index 2 of 3 selects the new last
        // item (index 1), and removing index 0 selects the former second item.
        int index = Videos.IndexOf(item);
        Videos.Remove(item);
        SelectedVideoItem = Videos.Count == 0 ? null : Videos[Math.Min(index, Videos.Count - 1)];
        OnPropertyChanged(nameof(HasVideo));
        return true;
    }

    public void UpdatePhoneSessionStatus(string state, long? expiresAt = null)
    {
        _phoneState = state;
        // Passing no expiry keeps the previous one, which is why EndPhoneSession clears the field
        // first.
        _phoneExpiresAt = expiresAt ?? _phoneExpiresAt;
        OnPropertyChanged(nameof(IsPhoneConnected));
        OnPropertyChanged(nameof(IsPhoneSessionExpired));
        OnPropertyChanged(nameof(PhoneConnectionStateText));
        OnPropertyChanged(nameof(PhoneSessionRemainingText));
    }

    public void SetPhonePreviewUnavailable()
    {
        UpdatePhoneSessionStatus("error");
        SetStatus("手机画面无法显示，请安装 Microsoft Edge WebView2 运行时后重试",
            "يانفون كۆرۈنۈشىنى كۆرسىتەلمىدى، Microsoft Edge WebView2 نى ئورنىتىپ قايتا سىناڭ");
    }

    public void ApplyLanguage(bool isUyghur)
    {
        // Read before rebuilding, because the new list holds new option objects and the old
        // selection is not among them.
        bool highQuality = UseHighQualityPhoneOutput;
        IsUyghur = isUyghur;
        PhoneOutputModes = CreatePhoneOutputModes();
        // Index 0 is high quality and 1 is smooth, matching CreatePhoneOutputModes.
        SelectedPhoneOutputMode = PhoneOutputModes[highQuality ? 0 : 1];
        // An empty property name tells bindings that every property may have changed, which
        // refreshes all translated texts.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Call after membership changes so bindings re-read CanStartOutput.
    /// </summary>
    public void NotifyMembershipProperties() => OnPropertyChanged(nameof(CanStartOutput));

    /// <summary>断开相机、停止录播并结束手机会话（会员失效或退出登录时）。</summary>
    public void StopIfRunning()
    {
        IsCameraConnected = false;
        IsVideoPlaying = false;
        EndPhoneSession();
    }

    public void Dispose() => StopIfRunning();

    [RelayCommand]
    private async Task RefreshCamerasAsync()
    {
        try
        {
            // Remembers the selected name so the same camera stays selected after the refresh,
            // falling back to the first camera.
            string? current = SelectedCamera?.Name;
            // Device enumeration runs on the thread pool, and the await returns to the calling
            // context before the list is assigned.
            Cameras = (await Task.Run(CameraPreviewService.ListVideoDevices))
                .Select(name => new CameraDeviceOption(name, "video"))
                .ToList();
            SelectedCamera = Cameras.FirstOrDefault(camera => camera.Name == current) ?? Cameras.FirstOrDefault();
            if (Cameras.Count == 0)
            {
                SetStatus("未检测到摄像头", "كامېرا بايقالمىدى");
            }
        }
        catch (Exception ex)
        {
            SetStatus("无法读取摄像头列表：" + ex.Message, "كامېرا تىزىملىكىنى ئوقۇيالمىدى: " + ex.Message);
        }
    }

    [RelayCommand]
    private void ToggleCamera()
    {
        // Disconnecting needs no membership check; connecting needs a selected camera and must
        // pass EnsureCanStartOutput.
        if (IsCameraConnected)
        {
            IsCameraConnected = false;
            SetStatus("相机已断开", "كامېرا ئۈزۈلدى");
        }
        else if (SelectedCamera is null)
        {
            SetStatus("请先选择摄像头", "ئالدى بىلەن كامېرا تاللاڭ");
        }
        else if (EnsureCanStartOutput())
        {
            IsCameraConnected = true;
            SetStatus("相机已连接：" + SelectedCamera.Name, "كامېرا ئۇلاندى: " + SelectedCamera.Name);
        }
    }

    [RelayCommand]
    private void AddVideos()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Multiselect = true,
            Filter = L("视频文件", "ۋىدېئو ھۆججىتى") + "|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.flv;*.wmv;*.webm"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Paths already in the list are skipped by exact, case-sensitive comparison.
        foreach (string path in dialog.FileNames.Where(path => Videos.All(video => video.FilePath != path)))
        {
            Videos.Add(new VideoFileOption(path));
        }

        OnPropertyChanged(nameof(HasVideo));
        // Selects the first video only when nothing was selected before.
        SelectedVideoItem ??= Videos.FirstOrDefault();
    }

    [RelayCommand]
    private async Task CreatePhoneSessionAsync()
    {
        if (!EnsureCanStartOutput())
        {
            return;
        }

        // Any previous session is torn down before new tokens are made, so the old QR code and
        // URLs disappear.
        EndPhoneSession();
        // Random hex tokens: 8 bytes give a 16-character session ID, and 24 bytes give
        // 48-character tokens.
        string sessionId = NewToken(8);
        string desktopToken = NewToken(24);
        string phoneToken = NewToken(24);
        SetStatus("正在创建手机连接…", "يانفون ئۇلىنىشى قۇرۇلۇۋاتىدۇ…");
        PhoneCameraSessionResult result = await _api.CreatePhoneCameraSessionAsync(sessionId, desktopToken, phoneToken, _auth.LoginToken);
        // On failure the old session is already gone and no new one is set up, so the timer stays
        // stopped.
        if (!result.Success)
        {
            SetStatus("手机连接创建失败：" + result.Error, "يانفون ئۇلىنىشىنى قۇرالمىدى: " + result.Error);
            return;
        }

        string page = _settings.Settings.BackendBase + "/phone-camera/" + sessionId;
        // Each token sits after '#', in the URL fragment, which browsers leave out of the HTTP
        // request.
        PhoneUrl = page + "/phone#" + phoneToken;
        // The QR code is rendered as PNG bytes with medium error correction and 8 pixels per
        // module.
        PhoneQrImage = PngByteQRCodeHelper.GetQRCode(PhoneUrl, QRCodeGenerator.ECCLevel.M, 8);
        PhoneDesktopUrl = page + "/desktop#" + desktopToken;
        HasPhoneSession = true;
        UpdatePhoneSessionStatus("waiting");
        _phoneClock.Start();
        SetStatus("请用手机扫描二维码", "يانفون بىلەن QR كودنى سىكانىرلاڭ");
    }

    /// <summary>
    /// Keeps SelectedVideoPath in step with the selected item; it is empty when nothing is
    /// selected.
    /// </summary>
    partial void OnSelectedVideoItemChanged(VideoFileOption? value) => SelectedVideoPath = value?.FilePath ?? string.Empty;

    private void SetMode(SourceMode mode)
    {
        // Selecting the current mode again does nothing, so no extra change events fire.
        if (_mode == mode)
        {
            return;
        }

        _mode = mode;
        // Leaving camera mode disconnects the camera; video playback and the phone session are
        // left as they are.
        if (mode != SourceMode.Camera)
        {
            IsCameraConnected = false;
        }

        OnPropertyChanged(nameof(IsCameraMode));
        OnPropertyChanged(nameof(IsVideoMode));
        OnPropertyChanged(nameof(IsPhoneMode));
    }

    private void EndPhoneSession()
    {
        // Stops the countdown so it no longer refreshes a session that is gone.
        _phoneClock.Stop();
        HasPhoneSession = false;
        PhoneDesktopUrl = string.Empty;
        PhoneUrl = string.Empty;
        PhoneQrImage = null;
        // Cleared before the status call, because a null expiry passed there would keep the old
        // value.
        _phoneExpiresAt = null;
        UpdatePhoneSessionStatus(string.Empty);
    }

    /// <summary>
    /// Order matters: ApplyLanguage picks index 0 for high quality and 1 for smooth.
    /// </summary>
    private List<CameraOutputModeOption> CreatePhoneOutputModes() =>
    [
        new(L("高清 30 帧", "يۇقىرى ئېنىقلىق 30 كادىر"), true),
        new(L("流畅 30 帧", "راۋان 30 كادىر"), false)
    ];

    /// <summary>
    /// Lowercase hex of random bytes from the cryptographic generator, two characters per byte.
    /// </summary>
    private static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private string L(string zh, string ug) => IsUyghur ? ug : zh;
}
