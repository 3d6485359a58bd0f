using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using App.Audio;
using BrariNia.Models;
using BrariNia.Services;
using BrariNia.Views;
using Localization;

namespace BrariNia.ViewModels;

public partial class DouyinAudioViewModel : ObservableObject, IDisposable
{
    private const string AlgorithmRegistryPath = @"Software\BrariNia";
    private const string AlgorithmValueName = "DouyinAlgorithm";
    private const string AlgorithmVersionValueName = "DouyinAlgorithmVersion";
    private const string InputDeviceRegistryValueName = "DouyinInputDeviceNumber";
    private readonly AuthService _auth;
    private readonly AudioRelay _audioBridge = new AudioRelay();
    private readonly AudioPeakMeter _inputMeter = new AudioPeakMeter();
    private readonly MicrophonePresenceMonitor _microphoneMonitor = new MicrophonePresenceMonitor(2000);
    private readonly ObservableCollection<LogEntry> _logs = new ObservableCollection<LogEntry>();
    private readonly ObservableCollection<AudioInputDeviceOption> _inputDevices =
        new ObservableCollection<AudioInputDeviceOption>();
    private bool _isUyghur = false;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsV1))]
    [NotifyPropertyChangedFor(nameof(IsV2))]
    [NotifyPropertyChangedFor(nameof(MicLevelText))]
    private Choice _selectedAlgorithm = Choice.Compatible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedInputDeviceText))]
    [NotifyPropertyChangedFor(nameof(InputDeviceSummary))]
    private AudioInputDeviceOption _selectedInputDevice;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicLevelText))]
    [NotifyPropertyChangedFor(nameof(MicScale))]
    [NotifyPropertyChangedFor(nameof(MicGlow))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    [NotifyPropertyChangedFor(nameof(EngineStateText))]
    [NotifyPropertyChangedFor(nameof(EngineReadyText))]
    [NotifyPropertyChangedFor(nameof(LiveStateText))]
    private bool _isRunning;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EngineStateText))]
    [NotifyPropertyChangedFor(nameof(EngineReadyText))]
    [NotifyPropertyChangedFor(nameof(LiveStateText))]
    private bool _isLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EngineStateText))]
    [NotifyPropertyChangedFor(nameof(EngineReadyText))]
    [NotifyPropertyChangedFor(nameof(DeviceStateText))]
    private bool _isDeviceReady;
    [ObservableProperty] private string _uptime = StringTable.cV();
    [ObservableProperty] private string _statusText = StringTable.cV();
    [ObservableProperty] private bool _showTips = true;
    [ObservableProperty] private string _frequencyText = StringTable.Jd();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicLevelText))]
    [NotifyPropertyChangedFor(nameof(MicScale))]
    [NotifyPropertyChangedFor(nameof(MicGlow))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    [NotifyPropertyChangedFor(nameof(MicSignalNote))]
    private double _micLevel;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OutputLevelText))]
    [NotifyPropertyChangedFor(nameof(ButtonPulseOpacity))]
    private double _outputLevel;
    private DateTime _startTime;
    private System.Timers.Timer _uptimeTimer;
    private float _latestMicLevel;
    private float _latestOutputLevel;
    private int _micLevelUpdatePending;
    private int _outputLevelUpdatePending;
    private bool _disposed;
    private bool _savedInputDeviceLoaded;

    public bool IsV1 => SelectedAlgorithm == Choice.Compatible;
    public bool IsV2 => SelectedAlgorithm == Choice.HighFidelity;
    public string DouyinFlowDirection => _isUyghur ? StringTable.Dq() : StringTable.DQ();
    public int WorkspaceColumn => _isUyghur ? 2 : 0;
    public int MonitorColumn => _isUyghur ? 0 : 2;
    public GridLength FirstPageColumnWidth => _isUyghur ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
    public GridLength ThirdPageColumnWidth => _isUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
    public TextFormattingMode DouyinTextFormattingMode => _isUyghur ? TextFormattingMode.Ideal : TextFormattingMode.Display;
    public TextHintingMode DouyinTextHintingMode => _isUyghur ? TextHintingMode.Animated : TextHintingMode.Fixed;
    public TextRenderingMode DouyinTextRenderingMode => _isUyghur ? TextRenderingMode.Auto : TextRenderingMode.ClearType;
    public int DouyinTitleColumn => _isUyghur ? 2 : 0;
    public int DouyinControlsColumn => _isUyghur ? 0 : 2;
    public HorizontalAlignment DouyinTitleAlignment => _isUyghur ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public HorizontalAlignment DouyinControlsAlignment => _isUyghur ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    public TextAlignment DouyinTitleTextAlignment => TextAlignment.Left;
    public string DouyinStatusFlowDirection => _isUyghur ? StringTable.Dq() : StringTable.DQ();
    public TextAlignment DouyinStatusTextAlignment => _isUyghur ? TextAlignment.Right : TextAlignment.Left;
    public TextAlignment DouyinTipsTextAlignment => DouyinStatusTextAlignment;
    public TextAlignment DouyinOutputTextAlignment => _isUyghur ? TextAlignment.Right : TextAlignment.Left;
    public FontFamily DouyinFontFamily => _isUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
    public FontFamily DouyinBoldFontFamily => _isUyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;
    public string V1Label => StringTable.LazyString596();
    public string V2Label => StringTable.LazyString597();
    public string V1Tooltip => L(StringTable.JR(), StringTable.Jr());
    public string V2Tooltip => L(StringTable.JS(), StringTable.Js());
    public string OpenCompanionTooltip => L(StringTable.JT(), StringTable.Jt());
    public string CompanionText => L(StringTable.JU(), StringTable.Ju());
    public string OpenCompanionText => L(StringTable.JV(), StringTable.Jv());
    public string RunningPrefix => L(StringTable.JW(), StringTable.Jw());
    public string PageTitle => L(StringTable.hr(), StringTable.hS());
    public string EngineTitle => L(StringTable.JX(), StringTable.Jx());
    public string EngineHeadline => L(StringTable.JY(), StringTable.Jy());
    public string EngineDescription => L(StringTable.JZ(), StringTable.Jz());
    public string InputSummaryLabel => L(StringTable.iB(), StringTable.ib());
    public string OutputSummaryLabel => L(StringTable.jA(), StringTable.ja());
    public string DeviceStateLabel => L(StringTable.jB(), StringTable.jb());
    public string LiveStateLabel => L(StringTable.jC(), StringTable.jc());
    public string AlgorithmLabel => L(StringTable.jD(), StringTable.jd());
    public string EngineStateText =>
        IsLoading ? L(StringTable.jg(), StringTable.jH()) : IsRunning ? L(StringTable.LazyString534(), StringTable.jG()) : IsDeviceReady ? L(StringTable.jF(), StringTable.jf()) : L(StringTable.jE(), StringTable.je());
    public string EngineReadyText =>
        IsLoading ? L(StringTable.jg(), StringTable.jH()) : IsRunning ? L(StringTable.jj(), StringTable.jK()) : IsDeviceReady ? L(StringTable.ji(), StringTable.jJ()) : L(StringTable.jh(), StringTable.jI());
    public string DeviceStateText => IsDeviceReady ? L(StringTable.jl(), StringTable.IY()) : L(StringTable.jk(), StringTable.jL());
    public string LiveStateText => IsLoading ? L(StringTable.jg(), StringTable.jH()) : IsRunning ? L(StringTable.jm(), StringTable.jN()) : L(StringTable.jF(), StringTable.jM());
    public string FeatureOne => L(StringTable.jn(), StringTable.jO());
    public string FeatureTwo => L(StringTable.jo(), StringTable.jP());
    public string FeatureThree => L(StringTable.jp(), StringTable.jQ());
    public string FeatureFour => L(StringTable.jq(), StringTable.jR());
    public string RunningIndicatorText => L(StringTable.jr(), StringTable.jS());
    public string TipsTitle => L(StringTable.js(), StringTable.jT());
    public string Tip1Prefix => L(StringTable.jt(), StringTable.jU());
    public string Tip2Text => L(StringTable.ju(), StringTable.jV());
    public string Tip3Text => L(StringTable.jv(), StringTable.jW());
    public string ClearLogsText => L(StringTable.jw(), StringTable.jX());
    public string LogsTitle => L(StringTable.jx(), StringTable.jY());
    public string GateTitle => L(StringTable.jy(), StringTable.jZ());
    public string GateSubtitle => L(StringTable.jz(), StringTable.KA());
    public string GateActionText => L(StringTable.Ka(), StringTable.KB());
    public string InputDeviceLabel => L(StringTable.Kb(), StringTable.KC());
    public string MicDynamicsLabel => L(StringTable.Kc(), StringTable.KD());
    public string MicLevelLabel => MicDynamicsLabel;
    public string AlgorithmDynamicsLabel => L(StringTable.Kd(), StringTable.KE());
    public string MicSignalNote =>
        IsRunning
            ? L(StringTable.Kg(), StringTable.KH())
            : MicLevel >= 0.010
                ? L(StringTable.Kf(), StringTable.KG())
                : L(StringTable.Ke(), StringTable.KF());
    public string OutputSignalNote => L(StringTable.Kh(), StringTable.KI());
    public string RefreshInputDeviceText => L(StringTable.hq(), StringTable.hR());
    public string RefreshInputDeviceTooltip => L(StringTable.Ki(), StringTable.KJ());
    public string MicLevelText => FormatDecibels(MicLevel);
    public string OutputLevelText => FormatDecibels(OutputLevel);
    public double MicScale => IsRunning ? 1.08 + MicLevel * 1.10 : 1.03 + MicLevel * 0.70;
    public double MicGlow => IsRunning ? 0.20 + MicLevel * 0.65 : 0.08 + MicLevel * 0.40;
    public double ButtonPulseOpacity => IsRunning
        ? 0.30 + Math.Clamp(Math.Max(MicLevel, OutputLevel), 0, 1) * 0.70
        : 0;
    public string SelectedInputDeviceText => SelectedInputDevice?.DisplayName ?? L(StringTable.Kj(), StringTable.KK());
    public string InputDeviceSummary => SelectedInputDevice?.Index >= 0
        ? SelectedInputDeviceText
        : L(StringTable.iE(), StringTable.Kk());
    private int? SelectedInputDeviceNumber =>
        SelectedInputDevice?.Index >= 0
            ? SelectedInputDevice.Index
            : AudioDeviceHelper.FindWaveInDeviceIndex() is var index && index >= 0
                ? index
                : null;
    public ObservableCollection<LogEntry> Logs => _logs;
    public ObservableCollection<AudioInputDeviceOption> InputDevices => _inputDevices;
    public User User => _auth.CurrentUser;
    public string VipDisplay => User?.IsTrialActive == true ? L(StringTable.Kl(), StringTable.KM()) : StringTable.KL() + User?.VipExpireDisplay;
    public string HeaderExpiryText
    {
        get
        {
            var isTrial = User?.IsTrialActive == true;
            var expiry = isTrial ? (string.IsNullOrWhiteSpace(User?.TrialExpireTime) ? User?.VipExpireTime : User.TrialExpireTime) : User?.VipExpireTime;
            if (!DateTime.TryParse(expiry?.Replace(' ', 'T'), out var dt))
                return L(isTrial ? StringTable.KN() : StringTable.Km(), isTrial ? StringTable.KO() : StringTable.Kn());
            return isTrial
                ? L($"{StringTable.KQ()}{dt.ToString(StringTable.KP())}", $"{StringTable.Kq()}{dt.ToString(StringTable.KP())}")
                : L($"{StringTable.Ko()}{dt.ToString(StringTable.KP())}", $"{StringTable.Kp()}{dt.ToString(StringTable.KP())}");
        }
    }

    public bool IsVip => User?.IsVipActive == true;
    public bool HasAccess => User != null && (User.IsTrialActive || User.IsVipActive);
    public bool IsGated => !HasAccess;

    public DouyinAudioViewModel(AuthService auth, bool isUyghur = false)
    {
        _auth = auth;
        _isUyghur = isUyghur;
        StatusText = L(StringTable.KR(), StringTable.Kr());
        _audioBridge.LogOutput += msg => OnLog(msg);
        _audioBridge.Stopped += OnAudioStopped;
        LoadSavedAlgorithm();
        RefreshInputDevices();
        LoadSavedInputDevice();
        Action<float> appendLevel = AppendLevel;
        _audioBridge.PeakLevel += AppendOutputLevel;
        _audioBridge.InputLevel += appendLevel;
        _inputMeter.PeakLevel += appendLevel;
        _microphoneMonitor.PresenceChanged += OnMicrophonePresenceChanged;
        _inputMeter.Start(SelectedInputDeviceNumber);
        _microphoneMonitor.Start();
        OnMicrophonePresenceChanged(_microphoneMonitor.IsMicrophonePresent, false);
    }

    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(StringTable.LazyString431());
        OnPropertyChanged(StringTable.KS());
        OnPropertyChanged(StringTable.Ks());
        OnPropertyChanged(StringTable.KT());
        OnPropertyChanged(StringTable.Kt());
        OnPropertyChanged(StringTable.KU());
    }

    [RelayCommand]
    private async Task ToggleAudioAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            if (!IsRunning)
            {
                StatusText = L(StringTable.aEO(), StringTable.aEo());
                var limits = await _auth.RequireActiveSessionAsync(StringTable.kI());
                if (!limits.Success)
                {
                    StatusText = L(limits.Message);
                    OnLog(StringTable.aEP() + StatusText);
                    AlertDialog.Show(L(StringTable.aEp(), StringTable.aEQ()), StatusText, AlertDialog.AlertKind.Warning);
                    if (limits.ErrorCode == StringTable.kD() || limits.ErrorCode == StringTable.Hx()) _auth.Logout();
                    return;
                }
                if (!HasAccess)
                {
                    StatusText = L(StringTable.aEq(), StringTable.aER());
                    OnLog(StringTable.aEP() + StatusText);
                    AlertDialog.Show(GateTitle, StatusText, AlertDialog.AlertKind.Warning);
                    return;
                }
                var audio = await _auth.EnsureAudioLeaseAsync(StringTable.kI(), false);
                if (!audio.Success)
                {
                    StatusText = L(audio.Message);
                    OnLog(StringTable.aEP() + StatusText);
                    AlertDialog.Show(L(StringTable.aEp(), StringTable.aEQ()), StatusText, AlertDialog.AlertKind.Warning);
                    return;
                }
                if (!AudioDeviceHelper.RenderDeviceExists(StringTable.KX()))
                {
                    await EnsureBlackholeRunningAsync();
                    return;
                }
                if (!HasSelectedInputDevice())
                {
                    StatusText = L(StringTable.Kx(), StringTable.KY());
                    OnLog(StringTable.aEr() + StatusText);
                    return;
                }
                StatusText = L(StringTable.aES(), StringTable.aEs());
                var selectedAlgorithm = SelectedAlgorithm;
                int? selectedInputDeviceNumber = SelectedInputDeviceNumber;
                await Task.Run(() =>
                {
                    _inputMeter.Stop();
                    _audioBridge.Start(selectedAlgorithm, selectedInputDeviceNumber);
                });
                IsRunning = true;
                _auth.StartUsageAsync(StringTable.kI());
                ShowTips = false;
                StatusText = L(StringTable.adZ(), StringTable.adz());
                _startTime = DateTime.Now;
                StartUptimeTimer();
            }
            else
            {
                StatusText = L(StringTable.aET(), StringTable.aEt());
                await Task.Run(StopAndRestartMonitoring);
                IsRunning = false;
                _auth.StopUsageAsync(StringTable.kI());
                ShowTips = true;
                StatusText = L(StringTable.ki(), StringTable.kJ());
                StopUptimeTimer();
            }
        }
        catch (Exception ex)
        {
            var diagnostic = StartupException.Create(ex, Grade.Unspecified);
            AppLog.Error(StringTable.aAn(), diagnostic);
            var displayMessage = diagnostic.ToDisplayString(_isUyghur);
            Dispatch(() =>
            {
                Logs.Add(new LogEntry(StringTable.adt() + diagnostic.ToDisplayString(_isUyghur)));
                while (Logs.Count > 300) Logs.RemoveAt(0);
            });
            IsRunning = false;
            ShowTips = true;
            StatusText = L(StringTable.aEU(), StringTable.aEu()) + displayMessage;
            if (diagnostic.Stage == Grade.Device)
                await EnsureBlackholeRunningAsync();
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void SelectV1() { if (IsRunning) return; SelectedAlgorithm = Choice.Compatible; SaveSelectedAlgorithm(); }

    [RelayCommand]
    private void SelectV2() { if (IsRunning) return; SelectedAlgorithm = Choice.HighFidelity; SaveSelectedAlgorithm(); }

    private void LoadSavedAlgorithm()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.Ku());
            var savedAlgorithm = key?.GetValue(StringTable.KV()) as string;
            var migrated = string.Equals(key?.GetValue(StringTable.Kv()) as string, StringTable.KW(), StringComparison.OrdinalIgnoreCase);
            SelectedAlgorithm = migrated
                ? (string.Equals(savedAlgorithm, StringTable.LazyString597(), StringComparison.OrdinalIgnoreCase) ? Choice.HighFidelity : Choice.Compatible)
                : (string.Equals(savedAlgorithm, StringTable.LazyString598(), StringComparison.OrdinalIgnoreCase) ? Choice.HighFidelity : Choice.Compatible);
        }
        catch { SelectedAlgorithm = Choice.Compatible; }
    }

    private void SaveSelectedAlgorithm()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.Ku());
            key?.SetValue(StringTable.KV(), IsV2 ? StringTable.LazyString597() : StringTable.LazyString596());
            key?.SetValue(StringTable.Kv(), StringTable.KW());
        }
        catch { }
    }

    [RelayCommand]
    private void RefreshInputDevices()
    {
        var preferredIndex = SelectedInputDevice?.Index ?? -1;
        InputDevices.Clear();
        InputDevices.Add(new AudioInputDeviceOption(-1, L(StringTable.Kj(), StringTable.KK())));
        foreach (var (index, name) in AudioDeviceHelper.EnumerateWaveInNames())
            InputDevices.Add(new AudioInputDeviceOption(index, name));
        SelectedInputDevice = InputDevices.FirstOrDefault(item => item.Index == preferredIndex) ?? InputDevices.FirstOrDefault();
        if (!IsRunning)
        {
            _inputMeter.Stop();
            _inputMeter.Start(SelectedInputDeviceNumber);
            OnMicrophonePresenceChanged(_microphoneMonitor.IsMicrophonePresent, false);
        }
    }

    private void LoadSavedInputDevice()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.Ku());
            if (int.TryParse(key?.GetValue(StringTable.Kw()) as string, out var index))
                SelectedInputDevice = InputDevices.FirstOrDefault(item => item.Index == index) ?? InputDevices.FirstOrDefault();
        }
        catch { }
        _savedInputDeviceLoaded = true;
    }

    private void SaveSelectedInputDevice()
    {
        if (!_savedInputDeviceLoaded)
            return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.Ku());
            key?.SetValue(StringTable.Kw(), (SelectedInputDevice?.Index ?? -1).ToString());
        }
        catch { }
    }

    partial void OnSelectedInputDeviceChanged(AudioInputDeviceOption value)
    {
        SaveSelectedInputDevice();
        if (IsRunning)
            return;
        _inputMeter.Stop();
        _inputMeter.Start(SelectedInputDeviceNumber);
        OnMicrophonePresenceChanged(_microphoneMonitor.IsMicrophonePresent, false);
    }

    partial void OnIsRunningChanged(bool value)
    {
        AudioEngineProvider.Instance.SetToggleRunning(StringTable.JJ(), value);
    }

    private bool HasSelectedInputDevice()
    {
        return SelectedInputDeviceNumber is int index
            ? AudioDeviceHelper.IsUsableWaveInDevice(index)
            : _microphoneMonitor.IsMicrophonePresent;
    }

    private void OnMicrophonePresenceChanged(bool isPresent)
    {
        Dispatch(() => OnMicrophonePresenceChanged(isPresent, true));
    }

    private void OnMicrophonePresenceChanged(bool isPresent, bool announce)
    {
        var hasDevice = isPresent || HasSelectedInputDevice();
        IsDeviceReady = hasDevice && AudioDeviceHelper.RenderDeviceExists(StringTable.KX());
        if (hasDevice)
        {
            if (announce) OnLog(L(StringTable.LazyString503(), StringTable.LazyString505()));
            if (!IsRunning)
            {
                StatusText = L(StringTable.KR(), StringTable.Kr());
                _inputMeter.Start(SelectedInputDeviceNumber);
            }
            return;
        }

        if (announce) OnLog(L(StringTable.LazyString502(), StringTable.LazyString504()));
        StatusText = L(StringTable.Kx(), StringTable.KY());
        FrequencyText = L(StringTable.Jd(), StringTable.Jg());
        if (IsRunning)
            StopAudioIfRunning();
    }

    private string L(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return L(StringTable.Ky(), StringTable.KZ());
        if (message.Contains(StringTable.LazyString713(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.Kz()) || message.Contains(StringTable.kA()))
            return L(StringTable.ka(), StringTable.kB());
        if (message.Contains(StringTable.Hx(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.kb()))
            return L(StringTable.kC(), StringTable.kc());
        if (message.Contains(StringTable.kD(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.kd()))
            return L(StringTable.kE(), StringTable.ke());
        if (message.Contains(StringTable.kF(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.kf()))
            return L(StringTable.kG(), StringTable.kg());
        return L(StringTable.kH(), StringTable.kh());
    }

    [RelayCommand]
    private void ClearLogs() { Application.Current.Dispatcher.Invoke(Logs.Clear); }

    public void StopAudioIfRunning()
    {
        if (_audioBridge.IsRunning)
            _audioBridge.Stop();
        _auth.StopUsageAsync(StringTable.kI());
    }

    private async Task EnsureBlackholeRunningAsync()
    {
        var deviceState = AudioDeviceHelper.GetCaptureDeviceState(StringTable.KX());
        if (deviceState != null && deviceState != NAudio.CoreAudioApi.DeviceState.Active)
        {
            StatusText = L(StringTable.aEA(), StringTable.aEa());
            OnLog(StringTable.adt() + StatusText);
            var openModule = AlertDialog.ShowConfirm(
                L(StringTable.aEB(), StringTable.aEb()),
                L(StringTable.aEC(), StringTable.aEc()),
                L(StringTable.aED(), StringTable.pY()),
                L(StringTable.DZ(), StringTable.Dz()));
            if (openModule) Process.Start(new ProcessStartInfo { FileName = StringTable.JL(), Arguments = StringTable.aEd(), UseShellExecute = true });
            return;
        }
        StatusText = L(StringTable.aEE(), StringTable.aEe());
        OnLog(StringTable.adt() + StatusText);
        var installDriver = AlertDialog.ShowConfirm(
            L(StringTable.aEF(), StringTable.aEf()),
            L(StringTable.aEG(), StringTable.aEg()),
            L(StringTable.aEH(), StringTable.aEh()),
            L(StringTable.DZ(), StringTable.Dz()));
        if (!installDriver) return;
        var voicePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.zM(), StringTable.aEI(), StringTable.aEi());
        if (!File.Exists(voicePath))
        {
            AlertDialog.Show(
                L(StringTable.aEJ(), StringTable.aEj()),
                L(StringTable.aEK(), StringTable.aEk()),
                AlertDialog.AlertKind.Error);
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = voicePath;
            startInfo.UseShellExecute = true;
            startInfo.Verb = StringTable.aEL();
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            using var proc = Process.Start(startInfo);
            if (proc == null) throw new InvalidOperationException(StringTable.aEl());
            await proc.WaitForExitAsync();
            StatusText = L(StringTable.aEM(), StringTable.aEm());
        }
        catch { StatusText = L(StringTable.aEN(), StringTable.aEn()); }
    }

    private void OnLog(string message)
    {
        Dispatch(() =>
        {
            Logs.Add(new LogEntry(AudioLogSanitizer.SanitizeLine(message, L(StringTable.adU(), StringTable.adu()))));
            while (Logs.Count > 300) Logs.RemoveAt(0);
        });
    }

    private void OnAudioStopped()
    {
        Dispatch(() => HandleExpectedAudioStopped());
    }

    private void StopAndRestartMonitoring()
    {
        _audioBridge.Stop();
        _inputMeter.Start(SelectedInputDeviceNumber);
    }

    private void HandleExpectedAudioStopped()
    {
        IsRunning = false;
        _auth.StopUsageAsync(StringTable.kI());
        ShowTips = true;
        StatusText = L(StringTable.ki(), StringTable.kJ());
        MicLevel = 0;
        OutputLevel = 0;
        StopUptimeTimer();
        Task.Run(RestartInputMeter);
    }

    private void RestartInputMeter()
    {
        _inputMeter.Start(SelectedInputDeviceNumber);
    }

    private void StartUptimeTimer()
    {
        _uptimeTimer = new System.Timers.Timer(1000) { AutoReset = true };
        _uptimeTimer.Elapsed += UptimeTimer_Elapsed;
        _uptimeTimer.Start();
    }

    private void StopUptimeTimer()
    {
        _uptimeTimer?.Stop();
        _uptimeTimer?.Dispose();
        _uptimeTimer = null;
        Uptime = StringTable.cV();
    }

    public void Dispose()
    {
        _disposed = true;
        AudioEngineProvider.Instance.SetToggleRunning(StringTable.JJ(), false);
        _auth.StopUsageAsync(StringTable.kI());
        StopUptimeTimer();
        _microphoneMonitor.Dispose();
        _inputMeter.Dispose();
        _audioBridge.Dispose();
    }

    private void AppendLevel(float peak)
    {
        AudioEngineProvider.Instance.PublishInputLevel(StringTable.JJ(), peak);
        AppendLevel(peak, true);
    }

    private void AppendOutputLevel(float peak)
    {
        AudioEngineProvider.Instance.PublishOutputLevel(StringTable.JJ(), peak);
        AppendLevel(peak, false);
    }

    private void AppendLevel(float peak, bool microphone)
    {
        if (_disposed)
            return;

        peak = Math.Clamp(peak, 0, 1);
        if (microphone)
        {
            Volatile.Write(ref _latestMicLevel, peak);
            if (Interlocked.Exchange(ref _micLevelUpdatePending, 1) != 0)
                return;
        }
        else
        {
            Volatile.Write(ref _latestOutputLevel, peak);
            if (Interlocked.Exchange(ref _outputLevelUpdatePending, 1) != 0)
                return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            if (microphone)
                Interlocked.Exchange(ref _micLevelUpdatePending, 0);
            else
                Interlocked.Exchange(ref _outputLevelUpdatePending, 0);
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            if (microphone)
                Interlocked.Exchange(ref _micLevelUpdatePending, 0);
            else
                Interlocked.Exchange(ref _outputLevelUpdatePending, 0);
            if (_disposed)
                return;

            var latest = microphone
                ? Volatile.Read(ref _latestMicLevel)
                : Volatile.Read(ref _latestOutputLevel);
            if (microphone)
                MicLevel = MicLevel * 0.55d + latest * 0.45d;
            else
                OutputLevel = OutputLevel * 0.55d + latest * 0.45d;
        });
    }

    private void Dispatch(Action action)
    {
        if (_disposed)
            return;
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;

            dispatcher.BeginInvoke(() =>
            {
                if (!_disposed)
                    action();
            });
        }
        catch { }
    }

    private void UptimeTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            var diff = DateTime.Now - _startTime;
            var hours = (int)diff.TotalHours;
            var minutes = diff.Minutes;
            var seconds = diff.Seconds;
            var text = hours > 0 ? hours + StringTable.kk() + minutes + StringTable.kK() + seconds + StringTable.kj()
                : minutes > 0 ? minutes + StringTable.kK() + seconds + StringTable.kj()
                : seconds + StringTable.kj();
            Dispatch(() =>
            {
                Uptime = text;
                if (IsRunning && !_audioBridge.HasRecentOutputSignal)
                    StatusText = _audioBridge.HasInputData ? L(StringTable.adW(), StringTable.adw()) : L(StringTable.adV(), StringTable.adv());
                else if (IsRunning && _audioBridge.HasRecentOutputSignal
                         && (StatusText.Contains(StringTable.adX(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.adx(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.adY(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.ady(), StringComparison.Ordinal)))
                    StatusText = L(StringTable.adZ(), StringTable.adz());
            });
        }
        catch { }
    }

    private static string FormatDecibels(double value)
    {
        if (value <= 0.001) return StringTable.Jn();
        var decibels = Math.Clamp(20 * Math.Log10(value), -60, 0);
        return $"{StringTable.JO()}{decibels.ToString(StringTable.Jo())}{StringTable.JP()}";
    }

    private string L(string cn, string ug) => _isUyghur ? ug : cn;

    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur) return;
        _isUyghur = isUyghur;
        OnPropertyChanged(string.Empty);
    }
}
