/*
 * Drives a WPF page that routes a chosen microphone through an AudioRelay processing bridge into a
 * virtual cable render device. It also shows live input and output levels, uptime, status text and
 * a capped log in Chinese or Uyghur. Starting audio passes, in order, an account session check, a
 * local access check, an audio lease, a cable device check and an input device check. Only then is
 * the AudioPeakMeter stopped and the bridge started on a background thread. Relay, meter, presence
 * monitor and timer callbacks arrive off the UI thread and reach bound properties only through the
 * dispatcher, guarded by _disposed. Algorithm and input device choices persist under the current
 * user's registry settings key.
 */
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
    /// <summary>
    /// Chooses between the paired string arguments of L(cn, ug) and flips every layout property
    /// below; it changes after construction only through ApplyLanguage.
    /// </summary>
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
    [ObservableProperty] private string _uptime = StringTable.EmptyFieldDefault();
    [ObservableProperty] private string _statusText = StringTable.EmptyFieldDefault();
    [ObservableProperty] private bool _showTips = true;
    [ObservableProperty] private string _frequencyText = StringTable.DouyinFrequencyPlaceholder();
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
    /// <summary>
    /// Latest raw peaks written by audio callback threads and read by the dispatcher callback in
    /// AppendLevel; only the newest value matters, so earlier ones may be overwritten unread.
    /// </summary>
    private float _latestMicLevel;
    private float _latestOutputLevel;
    /// <summary>
    /// 0 or 1 flags, one per meter, that allow at most one queued dispatcher update at a time;
    /// Interlocked.Exchange sets them on the audio side and clears them on the UI side.
    /// </summary>
    private int _micLevelUpdatePending;
    private int _outputLevelUpdatePending;
    private bool _disposed;
    /// <summary>
    /// Stays false until LoadSavedInputDevice finishes, so selection changes made while the device
    /// list is first built do not overwrite the stored device number.
    /// </summary>
    private bool _savedInputDeviceLoaded;

    public bool IsV1 => SelectedAlgorithm == Choice.Compatible;
    public bool IsV2 => SelectedAlgorithm == Choice.HighFidelity;
    /// <summary>
    /// The properties down to DouyinBoldFontFamily mirror the layout by language; for example, in
    /// Uyghur the workspace moves to column 2, the monitor to column 0, and the fixed 310-pixel
    /// width moves from the third column to the first.
    /// </summary>
    public string DouyinFlowDirection => _isUyghur ? StringTable.DouyinFlowRightToLeft() : StringTable.DouyinFlowLeftToRight();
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
    public string DouyinStatusFlowDirection => _isUyghur ? StringTable.DouyinFlowRightToLeft() : StringTable.DouyinFlowLeftToRight();
    public TextAlignment DouyinStatusTextAlignment => _isUyghur ? TextAlignment.Right : TextAlignment.Left;
    public TextAlignment DouyinTipsTextAlignment => DouyinStatusTextAlignment;
    public TextAlignment DouyinOutputTextAlignment => _isUyghur ? TextAlignment.Right : TextAlignment.Left;
    public FontFamily DouyinFontFamily => _isUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
    public FontFamily DouyinBoldFontFamily => _isUyghur ? LanguageSwitchService.UyghurBoldFont : LanguageSwitchService.ChineseFont;
    public string V1Label => StringTable.AlgorithmV1Name();
    public string V2Label => StringTable.AlgorithmV2Name();
    /// <summary>
    /// Each label below calls L(cn, ug) on every read, so ApplyLanguage only has to raise a change
    /// notification for the bindings to pick up the other language.
    /// </summary>
    public string V1Tooltip => L(StringTable.DouyinV1CompatibleModeTooltip(), StringTable.DouyinV1CompatibleModeTooltipUg());
    public string V2Tooltip => L(StringTable.DouyinV2HighFidelityTooltip(), StringTable.DouyinV2HighFidelityTooltipUg());
    public string OpenCompanionTooltip => L(StringTable.DouyinOpenCompanionTooltip(), StringTable.DouyinOpenCompanionTooltipUg());
    public string CompanionText => L(StringTable.DouyinLiveCompanion(), StringTable.DouyinLiveCompanionUg());
    public string OpenCompanionText => L(StringTable.DouyinOpenCompanion(), StringTable.DouyinOpenCompanionUg());
    public string RunningPrefix => L(StringTable.DouyinRunningPrefix(), StringTable.DouyinRunningPrefixUg());
    public string PageTitle => L(StringTable.DouyinAudioPageTitle(), StringTable.DouyinAudioPageTitleUg());
    public string EngineTitle => L(StringTable.DouyinEngineTitle(), StringTable.DouyinEngineTitleUg());
    public string EngineHeadline => L(StringTable.DouyinRealtimeMicProcessing(), StringTable.DouyinRealtimeMicProcessingUg());
    public string EngineDescription => L(StringTable.DouyinEngineDescription(), StringTable.DouyinEngineDescriptionUg());
    public string InputSummaryLabel => L(StringTable.DouyinInputSummaryLabel(), StringTable.DouyinInputSummaryLabelUg());
    public string OutputSummaryLabel => L(StringTable.DouyinOutputSummaryLabel(), StringTable.DouyinOutputSummaryLabelUg());
    public string DeviceStateLabel => L(StringTable.DouyinDeviceStateLabel(), StringTable.DouyinDeviceStateLabelUg());
    public string LiveStateLabel => L(StringTable.DouyinLiveStateLabel(), StringTable.DouyinLiveStateLabelUg());
    public string AlgorithmLabel => L(StringTable.DouyinAlgorithmLabel(), StringTable.DouyinAlgorithmLabelUg());
    /// <summary>
    /// Precedence is loading, then running, then device ready, then not ready; a start in progress
    /// therefore shows the processing text even when IsRunning is already true.
    /// </summary>
    public string EngineStateText =>
        IsLoading ? L(StringTable.DouyinProcessing(), StringTable.DouyinProcessingUg()) : IsRunning ? L(StringTable.StatusRunning(), StringTable.StatusRunningUg()) : IsDeviceReady ? L(StringTable.DouyinStandby(), StringTable.DouyinStandbyUg()) : L(StringTable.DouyinEngineStateDeviceNotReady(), StringTable.DouyinEngineStateDeviceNotReadyUg());
    public string EngineReadyText =>
        IsLoading ? L(StringTable.DouyinProcessing(), StringTable.DouyinProcessingUg()) : IsRunning ? L(StringTable.DouyinEngineRunning(), StringTable.DouyinEngineRunningUg()) : IsDeviceReady ? L(StringTable.DouyinEngineReadyToStart(), StringTable.DouyinEngineReadyToStartUg()) : L(StringTable.DouyinWaitingForDevice(), StringTable.DouyinWaitingForDeviceUg());
    public string DeviceStateText => IsDeviceReady ? L(StringTable.DouyinDeviceReady(), StringTable.DouyinDeviceReadyUg()) : L(StringTable.DouyinDeviceNotReady(), StringTable.DouyinDeviceNotReadyUg());
    public string LiveStateText => IsLoading ? L(StringTable.DouyinProcessing(), StringTable.DouyinProcessingUg()) : IsRunning ? L(StringTable.DouyinLiveOnAir(), StringTable.DouyinLiveOnAirUg()) : L(StringTable.DouyinStandby(), StringTable.DouyinLiveStandbyUg());
    public string FeatureOne => L(StringTable.DouyinFeatureAutoGain(), StringTable.DouyinFeatureAutoGainUg());
    public string FeatureTwo => L(StringTable.DouyinFeaturePopProtection(), StringTable.DouyinFeaturePopProtectionUg());
    public string FeatureThree => L(StringTable.DouyinFeatureLowLatency(), StringTable.DouyinFeatureLowLatencyUg());
    public string FeatureFour => L(StringTable.DouyinFeatureVirtualMicOutput(), StringTable.DouyinFeatureVirtualMicOutputUg());
    public string RunningIndicatorText => L(StringTable.DouyinRealtimeProcessingActive(), StringTable.DouyinRealtimeProcessingActiveUg());
    public string TipsTitle => L(StringTable.DouyinTipsTitle(), StringTable.DouyinTipsTitleUg());
    public string Tip1Prefix => L(StringTable.DouyinTipSetCableAsMic(), StringTable.DouyinTipSetCableAsMicUg());
    public string Tip2Text => L(StringTable.DouyinTipKeepAppRunning(), StringTable.DouyinTipKeepAppRunningUg());
    public string Tip3Text => L(StringTable.DouyinTipRestartAfterMicChange(), StringTable.DouyinTipRestartAfterMicChangeUg());
    public string ClearLogsText => L(StringTable.DouyinClearLogs(), StringTable.DouyinClearLogsUg());
    public string LogsTitle => L(StringTable.DouyinLogsTitle(), StringTable.DouyinLogsTitleUg());
    public string GateTitle => L(StringTable.DouyinGateTitle(), StringTable.DouyinGateTitleUg());
    public string GateSubtitle => L(StringTable.DouyinGateNeedsTrialOrVip(), StringTable.DouyinGateNeedsTrialOrVipUg());
    public string GateActionText => L(StringTable.DouyinGateActivateVip(), StringTable.DouyinGateActivateVipUg());
    public string InputDeviceLabel => L(StringTable.DouyinInputDeviceLabel(), StringTable.DouyinInputDeviceLabelUg());
    public string MicDynamicsLabel => L(StringTable.DouyinMicDynamicsLabel(), StringTable.DouyinMicDynamicsLabelUg());
    public string MicLevelLabel => MicDynamicsLabel;
    public string AlgorithmDynamicsLabel => L(StringTable.DouyinAlgorithmDynamicsLabel(), StringTable.DouyinAlgorithmDynamicsLabelUg());
    /// <summary>
    /// While stopped, a smoothed MicLevel of at least 0.010 counts as a usable signal; for example,
    /// 0.004 still shows the waiting-for-stream note.
    /// </summary>
    public string MicSignalNote =>
        IsRunning
            ? L(StringTable.DouyinMicCapturingAnalyzing(), StringTable.DouyinMicCapturingAnalyzingUg())
            : MicLevel >= 0.010
                ? L(StringTable.DouyinMicSignalReady(), StringTable.DouyinMicSignalReadyUg())
                : L(StringTable.DouyinWaitingForAudioStream(), StringTable.DouyinWaitingForAudioStreamUg());
    public string OutputSignalNote => L(StringTable.DouyinOutputIsVirtualCable(), StringTable.DouyinOutputIsVirtualCableUg());
    public string RefreshInputDeviceText => L(StringTable.DouyinRefreshInputButton(), StringTable.DouyinRefreshInputButtonUg());
    public string RefreshInputDeviceTooltip => L(StringTable.DouyinRefreshInputDeviceTooltip(), StringTable.DouyinRefreshInputDeviceTooltipUg());
    public string MicLevelText => FormatDecibels(MicLevel);
    public string OutputLevelText => FormatDecibels(OutputLevel);
    /// <summary>
    /// Scale grows with the smoothed mic level and uses a larger base and slope while running; at
    /// MicLevel 0.5 it is 1.08 + 0.55 = 1.63 running and 1.03 + 0.35 = 1.38 stopped.
    /// </summary>
    public double MicScale => IsRunning ? 1.08 + MicLevel * 1.10 : 1.03 + MicLevel * 0.70;
    public double MicGlow => IsRunning ? 0.20 + MicLevel * 0.65 : 0.08 + MicLevel * 0.40;
    /// <summary>
    /// The louder of the two meters drives the pulse only while running; with mic 0.4 and output
    /// 0.6 the opacity is 0.30 + 0.6 × 0.70 = 0.72, and it is 0 when stopped.
    /// </summary>
    public double ButtonPulseOpacity => IsRunning
        ? 0.30 + Math.Clamp(Math.Max(MicLevel, OutputLevel), 0, 1) * 0.70
        : 0;
    public string SelectedInputDeviceText => SelectedInputDevice?.DisplayName ?? L(StringTable.DouyinSystemDefaultMic(), StringTable.DouyinSystemDefaultMicUg());
    /// <summary>
    /// A null selection makes the lifted comparison false, so both null and the index -1 entry show
    /// the follow-system-default text.
    /// </summary>
    public string InputDeviceSummary => SelectedInputDevice?.Index >= 0
        ? SelectedInputDeviceText
        : L(StringTable.DouyinFollowSystemDefault(), StringTable.DouyinFollowSystemDefaultUg());
    /// <summary>
    /// An explicit device (index 0 or more) wins; otherwise the index from
    /// AudioDeviceHelper.FindWaveInDeviceIndex is used when it is not negative, and null is
    /// returned when neither yields a device.
    /// </summary>
    private int? SelectedInputDeviceNumber =>
        SelectedInputDevice?.Index >= 0
            ? SelectedInputDevice.Index
            : AudioDeviceHelper.FindWaveInDeviceIndex() is var index && index >= 0
                ? index
                : null;
    public ObservableCollection<LogEntry> Logs => _logs;
    public ObservableCollection<AudioInputDeviceOption> InputDevices => _inputDevices;
    public User User => _auth.CurrentUser;
    public string VipDisplay => User?.IsTrialActive == true ? L(StringTable.VipFreeTrialActive(), StringTable.VipFreeTrialActiveUg()) : StringTable.VipLabelPrefix() + User?.VipExpireDisplay;
    /// <summary>
    /// For a trial, the trial expiry is used, falling back to the VIP expiry when blank; a space is
    /// replaced by 'T' before parsing, and an unparsable or missing value yields a plain active or
    /// not-activated label instead of a date.
    /// </summary>
    public string HeaderExpiryText
    {
        get
        {
            var isTrial = User?.IsTrialActive == true;
            var expiry = isTrial ? (string.IsNullOrWhiteSpace(User?.TrialExpireTime) ? User?.VipExpireTime : User.TrialExpireTime) : User?.VipExpireTime;
            if (!DateTime.TryParse(expiry?.Replace(' ', 'T'), out var dt))
                return L(isTrial ? StringTable.VipTrialActive() : StringTable.VipNotActivated(), isTrial ? StringTable.VipTrialActiveUg() : StringTable.VipNotActivatedUg());
            return isTrial
                ? L($"{StringTable.VipTrialUntilPrefix()}{dt.ToString(StringTable.VipExpiryDateFormat())}", $"{StringTable.VipTrialUntilPrefixUg()}{dt.ToString(StringTable.VipExpiryDateFormat())}")
                : L($"{StringTable.VipMemberUntilPrefix()}{dt.ToString(StringTable.VipExpiryDateFormat())}", $"{StringTable.VipMemberUntilPrefixUg()}{dt.ToString(StringTable.VipExpiryDateFormat())}");
        }
    }

    public bool IsVip => User?.IsVipActive == true;
    /// <summary>
    /// Access needs a signed-in user with an active trial or VIP; IsGated is its negation and
    /// drives the gate overlay texts.
    /// </summary>
    public bool HasAccess => User != null && (User.IsTrialActive || User.IsVipActive);
    public bool IsGated => !HasAccess;

    /// <summary>
    /// The order is significant. The saved algorithm loads first. The device list is then built,
    /// which also restarts the meter through the selection hook. The saved device is matched only
    /// after the list exists. Level handlers are attached before the final meter start, and the
    /// presence check runs once silently to set the initial status.
    /// </summary>
    public DouyinAudioViewModel(AuthService auth, bool isUyghur = false)
    {
        _auth = auth;
        _isUyghur = isUyghur;
        StatusText = L(StringTable.DouyinNotStarted(), StringTable.DouyinNotStartedUg());
        _audioBridge.LogOutput += msg => OnLog(msg);
        _audioBridge.Stopped += OnAudioStopped;
        LoadSavedAlgorithm();
        RefreshInputDevices();
        LoadSavedInputDevice();
        // One delegate instance feeds both the bridge's InputLevel and the meter's PeakLevel, so
        // the mic display keeps updating from whichever source is active.
        Action<float> appendLevel = AppendLevel;
        _audioBridge.PeakLevel += AppendOutputLevel;
        _audioBridge.InputLevel += appendLevel;
        _inputMeter.PeakLevel += appendLevel;
        _microphoneMonitor.PresenceChanged += OnMicrophonePresenceChanged;
        _inputMeter.Start(SelectedInputDeviceNumber);
        _microphoneMonitor.Start();
        OnMicrophonePresenceChanged(_microphoneMonitor.IsMicrophonePresent, false);
    }

    /// <summary>
    /// Raises change notifications for the user-dependent properties using property names supplied
    /// by StringTable, because those getters read _auth.CurrentUser and have no generated
    /// notifications of their own.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(StringTable.UserPropertyName());
        OnPropertyChanged(StringTable.DouyinVipDisplayProperty());
        OnPropertyChanged(StringTable.DouyinHeaderExpiryTextProperty());
        OnPropertyChanged(StringTable.DouyinIsVipProperty());
        OnPropertyChanged(StringTable.DouyinHasAccessProperty());
        OnPropertyChanged(StringTable.DouyinIsGatedProperty());
    }

    [RelayCommand]
    private async Task ToggleAudioAsync()
    {
        // IsLoading doubles as a reentrancy guard, so a second click while a start or stop is in
        // flight is ignored until the finally block clears it.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            if (!IsRunning)
            {
                StatusText = L(StringTable.DouyinVerifyingAccountStarting(), StringTable.DouyinVerifyingAccountStartingUg());
                var limits = await _auth.RequireActiveSessionAsync(StringTable.DouyinAudioProductId());
                if (!limits.Success)
                {
                    StatusText = L(limits.Message);
                    OnLog(StringTable.AudioStartRestrictedLogPrefix() + StatusText);
                    AlertDialog.Show(L(StringTable.DouyinStartFailedTitle(), StringTable.DouyinStartFailedTitleUg()), StatusText, AlertDialog.AlertKind.Warning);
                    // A kicked or revoked session error code also signs the user out, in addition
                    // to the warning shown above.
                    if (limits.ErrorCode == StringTable.AccountSessionKickedCode() || limits.ErrorCode == StringTable.AccountSessionRevokedCode()) _auth.Logout();
                    return;
                }
                if (!HasAccess)
                {
                    StatusText = L(StringTable.DouyinStartNeedsVipOrTrial(), StringTable.DouyinStartNeedsVipOrTrialUg());
                    OnLog(StringTable.AudioStartRestrictedLogPrefix() + StatusText);
                    AlertDialog.Show(GateTitle, StatusText, AlertDialog.AlertKind.Warning);
                    return;
                }
                var audio = await _auth.EnsureAudioLeaseAsync(StringTable.DouyinAudioProductId(), false);
                if (!audio.Success)
                {
                    StatusText = L(audio.Message);
                    OnLog(StringTable.AudioStartRestrictedLogPrefix() + StatusText);
                    AlertDialog.Show(L(StringTable.DouyinStartFailedTitle(), StringTable.DouyinStartFailedTitleUg()), StatusText, AlertDialog.AlertKind.Warning);
                    return;
                }
                // With no cable render device present, the start aborts and the cable setup flow
                // runs instead; the user must press start again afterwards.
                if (!AudioDeviceHelper.RenderDeviceExists(StringTable.DouyinCableDeviceName()))
                {
                    await EnsureBlackholeRunningAsync();
                    return;
                }
                if (!HasSelectedInputDevice())
                {
                    StatusText = L(StringTable.AudioMicNotDetected(), StringTable.AudioMicNotDetectedUg());
                    OnLog(StringTable.AudioDeviceCheckLogPrefix() + StatusText);
                    return;
                }
                StatusText = L(StringTable.DouyinRequestingAudioHardware(), StringTable.DouyinRequestingAudioHardwareUg());
                // Algorithm and device number are captured on the UI thread so the background
                // start uses the values current at click time.
                var selectedAlgorithm = SelectedAlgorithm;
                int? selectedInputDeviceNumber = SelectedInputDeviceNumber;
                await Task.Run(() =>
                {
                    // The standalone meter is stopped before the bridge opens the input; from then
                    // on, mic levels arrive through the bridge's InputLevel event.
                    _inputMeter.Stop();
                    _audioBridge.Start(selectedAlgorithm, selectedInputDeviceNumber);
                });
                IsRunning = true;
                // The usage calls are fire-and-forget; their tasks are not awaited here, in
                // StopAudioIfRunning, in HandleExpectedAudioStopped or in Dispose.
                _auth.StartUsageAsync(StringTable.DouyinAudioProductId());
                ShowTips = false;
                StatusText = L(StringTable.DouyinRunningSelectVirtualMic(), StringTable.DouyinRunningSelectVirtualMicUg());
                _startTime = DateTime.Now;
                StartUptimeTimer();
            }
            else
            {
                StatusText = L(StringTable.DouyinStopping(), StringTable.DouyinStoppingUg());
                // The bridge is stopped and the standalone meter is restarted off the UI thread;
                // IsRunning flips only after both calls return.
                await Task.Run(StopAndRestartMonitoring);
                IsRunning = false;
                _auth.StopUsageAsync(StringTable.DouyinAudioProductId());
                ShowTips = true;
                StatusText = L(StringTable.DouyinStopped(), StringTable.DouyinStoppedUg());
                StopUptimeTimer();
            }
        }
        catch (Exception ex)
        {
            // Any failure during start or stop becomes a graded diagnostic, is logged, is appended
            // to the visible log (capped at 300 entries), and resets the page to the stopped state
            // with the meter restarted.
            var diagnostic = StartupException.Create(ex, Grade.Unspecified);
            AppLog.Error(StringTable.AudioEngineLogCategory(), diagnostic);
            var displayMessage = diagnostic.ToDisplayString(_isUyghur);
            Dispatch(() =>
            {
                Logs.Add(new LogEntry(StringTable.DouyinHintLogPrefix() + diagnostic.ToDisplayString(_isUyghur)));
                while (Logs.Count > 300) Logs.RemoveAt(0);
            });
            IsRunning = false;
            ShowTips = true;
            _ = Task.Run(RestartInputMeter);
            StatusText = L(StringTable.DouyinStartFailedPrefix(), StringTable.DouyinStartFailedPrefixUg()) + displayMessage;
            // Only failures graded as Device lead to the cable enable-or-install flow.
            if (diagnostic.Stage == Grade.Device)
                await EnsureBlackholeRunningAsync();
        }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private void SelectV1() { if (IsRunning) return; SelectedAlgorithm = Choice.Compatible; SaveSelectedAlgorithm(); }

    [RelayCommand]
    private void SelectV2() { if (IsRunning) return; SelectedAlgorithm = Choice.HighFidelity; SaveSelectedAlgorithm(); }

    /// <summary>
    /// A version marker decides how to read the stored name. With the marker equal to
    /// StringTable.NumberTwoString, the stored name is compared with the current V2 name. Without
    /// it, the stored name is compared with the legacy name. Anything else, a missing key, or a
    /// registry exception falls back to Compatible.
    /// </summary>
    private void LoadSavedAlgorithm()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.SettingsRegistryKeyPath());
            var savedAlgorithm = key?.GetValue(StringTable.DouyinAlgorithmRegistryValue()) as string;
            var migrated = string.Equals(key?.GetValue(StringTable.DouyinAlgorithmVersionRegistryValue()) as string, StringTable.NumberTwoString(), StringComparison.OrdinalIgnoreCase);
            SelectedAlgorithm = migrated
                ? (string.Equals(savedAlgorithm, StringTable.AlgorithmV2Name(), StringComparison.OrdinalIgnoreCase) ? Choice.HighFidelity : Choice.Compatible)
                : (string.Equals(savedAlgorithm, StringTable.DouyinLegacyAlgorithmV3(), StringComparison.OrdinalIgnoreCase) ? Choice.HighFidelity : Choice.Compatible);
        }
        catch { SelectedAlgorithm = Choice.Compatible; }
    }

    private void SaveSelectedAlgorithm()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.SettingsRegistryKeyPath());
            // Writing the version marker together with the name makes later loads take the
            // current-name branch of LoadSavedAlgorithm.
            key?.SetValue(StringTable.DouyinAlgorithmRegistryValue(), IsV2 ? StringTable.AlgorithmV2Name() : StringTable.AlgorithmV1Name());
            key?.SetValue(StringTable.DouyinAlgorithmVersionRegistryValue(), StringTable.NumberTwoString());
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the list with a system-default entry (index -1) first and then every enumerated
    /// input. The previous index is reselected when still present, otherwise the default entry.
    /// While stopped, the meter is restarted and presence is re-evaluated without logging.
    /// </summary>
    [RelayCommand]
    private void RefreshInputDevices()
    {
        var preferredIndex = SelectedInputDevice?.Index ?? -1;
        InputDevices.Clear();
        InputDevices.Add(new AudioInputDeviceOption(-1, L(StringTable.DouyinSystemDefaultMic(), StringTable.DouyinSystemDefaultMicUg())));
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
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.SettingsRegistryKeyPath());
            // A stored value that is not an integer leaves the current selection as is, while a
            // stored index no longer in the list falls back to the first entry, the system
            // default.
            if (int.TryParse(key?.GetValue(StringTable.DouyinInputDeviceRegistryValue()) as string, out var index))
                SelectedInputDevice = InputDevices.FirstOrDefault(item => item.Index == index) ?? InputDevices.FirstOrDefault();
        }
        catch { }
        // Set even after an exception, so later user selections are always persisted.
        _savedInputDeviceLoaded = true;
    }

    private void SaveSelectedInputDevice()
    {
        if (!_savedInputDeviceLoaded)
            return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.SettingsRegistryKeyPath());
            // The default entry or a null selection is stored as "-1", which on the next load
            // reselects the default entry.
            key?.SetValue(StringTable.DouyinInputDeviceRegistryValue(), (SelectedInputDevice?.Index ?? -1).ToString());
        }
        catch { }
    }

    /// <summary>
    /// Generated hook that runs after every selection change, including those made by
    /// RefreshInputDevices and LoadSavedInputDevice; the meter follows the new device only while
    /// stopped.
    /// </summary>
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
        // Mirrors the running state into the shared AudioEngineProvider under this page's toggle
        // id, and Dispose clears it there.
        AudioEngineProvider.Instance.SetToggleRunning(StringTable.DouyinAudioEngineToggleId(), value);
    }

    /// <summary>
    /// An explicitly chosen or resolved device index is checked directly for usability; with no
    /// index, the monitor's overall microphone presence decides.
    /// </summary>
    private bool HasSelectedInputDevice()
    {
        return SelectedInputDeviceNumber is int index
            ? AudioDeviceHelper.IsUsableWaveInDevice(index)
            : _microphoneMonitor.IsMicrophonePresent;
    }

    /// <summary>
    /// The monitor raises this off the UI thread, so the real handler is queued to the dispatcher
    /// and logs connect and disconnect messages.
    /// </summary>
    private void OnMicrophonePresenceChanged(bool isPresent)
    {
        Dispatch(() => OnMicrophonePresenceChanged(isPresent, true));
    }

    private void OnMicrophonePresenceChanged(bool isPresent, bool announce)
    {
        // Ready needs both an input source and the cable render device, so a present microphone
        // without the cable still shows not ready.
        var hasDevice = isPresent || HasSelectedInputDevice();
        IsDeviceReady = hasDevice && AudioDeviceHelper.RenderDeviceExists(StringTable.DouyinCableDeviceName());
        if (hasDevice)
        {
            if (announce) OnLog(L(StringTable.MicrophoneConnected(), StringTable.MicrophoneConnectedUg()));
            if (!IsRunning)
            {
                StatusText = L(StringTable.DouyinNotStarted(), StringTable.DouyinNotStartedUg());
                // While stopped, a found device resets the status and (re)starts the meter on the
                // current selection.
                _inputMeter.Start(SelectedInputDeviceNumber);
            }
            return;
        }

        if (announce) OnLog(L(StringTable.MicrophoneNotDetected(), StringTable.MicrophoneNotDetectedUg()));
        StatusText = L(StringTable.AudioMicNotDetected(), StringTable.AudioMicNotDetectedUg());
        FrequencyText = L(StringTable.DouyinFrequencyPlaceholder(), StringTable.DouyinFrequencyPlaceholderUg());
        // When no input remains while running, the bridge is stopped; state cleanup then depends
        // on the bridge's Stopped event reaching HandleExpectedAudioStopped.
        if (IsRunning)
            StopAudioIfRunning();
    }

    /// <summary>
    /// Maps a raw account-service message to a localized user message by keyword, with the first
    /// match winning. For example, a message containing both a timeout keyword and an expired
    /// keyword yields the network text. Blank input yields the retry-later text and unmatched input
    /// the generic failure text.
    /// </summary>
    private string L(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return L(StringTable.DouyinVerifyFailedRetryLater(), StringTable.DouyinVerifyFailedRetryLaterUg());
        if (message.Contains(StringTable.DouyinErrorTimeoutCode(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.DouyinErrorTimeoutKeyword()) || message.Contains(StringTable.DouyinErrorNetworkKeyword()))
            return L(StringTable.DouyinNetworkUnstable(), StringTable.DouyinNetworkUnstableUg());
        if (message.Contains(StringTable.AccountSessionRevokedCode(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.DouyinErrorInvalidatedKeyword()))
            return L(StringTable.DouyinLoginExpired(), StringTable.DouyinLoginExpiredUg());
        if (message.Contains(StringTable.AccountSessionKickedCode(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.DouyinErrorOtherDeviceKeyword()))
            return L(StringTable.DouyinLoggedInElsewhere(), StringTable.DouyinLoggedInElsewhereUg());
        if (message.Contains(StringTable.DouyinErrorExpiredCode(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.DouyinErrorExpiredKeyword()))
            return L(StringTable.DouyinVipExpiredRenew(), StringTable.DouyinVipExpiredRenewUg());
        return L(StringTable.DouyinAccountCheckFailed(), StringTable.DouyinAccountCheckFailedUg());
    }

    [RelayCommand]
    private void ClearLogs() { Application.Current.Dispatcher.Invoke(Logs.Clear); }

    public void StopAudioIfRunning()
    {
        if (_audioBridge.IsRunning)
            _audioBridge.Stop();
        _auth.StopUsageAsync(StringTable.DouyinAudioProductId());
    }

    /// <summary>
    /// A cable capture endpoint that exists but is not Active leads to a prompt to open the sound
    /// control panel's recording tab. Otherwise the bundled installer is offered, launched through
    /// the shell with the StringTable verb, and awaited. Any launch failure, including a declined
    /// elevation, sets the install-failed status.
    /// </summary>
    private async Task EnsureBlackholeRunningAsync()
    {
        var deviceState = AudioDeviceHelper.GetCaptureDeviceState(StringTable.DouyinCableDeviceName());
        // A null state means no capture endpoint by that name was found, which falls through to
        // the install prompt.
        if (deviceState != null && deviceState != NAudio.CoreAudioApi.DeviceState.Active)
        {
            StatusText = L(StringTable.DouyinCableDisabled(), StringTable.DouyinCableDisabledUg());
            OnLog(StringTable.DouyinHintLogPrefix() + StatusText);
            var openModule = AlertDialog.ShowConfirm(
                L(StringTable.DouyinCableNotEnabledTitle(), StringTable.DouyinCableNotEnabledTitleUg()),
                L(StringTable.DouyinEnableCableInSoundSettings(), StringTable.DouyinEnableCableInSoundSettingsUg()),
                L(StringTable.OpenSoundSettingsButton(), StringTable.OpenSoundSettingsButtonUg()),
                L(StringTable.DialogCancelButton(), StringTable.DialogCancelButtonUg()));
            if (openModule) Process.Start(new ProcessStartInfo { FileName = StringTable.ControlPanelExe(), Arguments = StringTable.SoundRecordingTabArguments(), UseShellExecute = true });
            return;
        }
        StatusText = L(StringTable.DouyinCableNotDetected(), StringTable.DouyinCableNotDetectedUg());
        OnLog(StringTable.DouyinHintLogPrefix() + StatusText);
        var installDriver = AlertDialog.ShowConfirm(
            L(StringTable.DouyinInstallCableTitle(), StringTable.DouyinInstallCableTitleUg()),
            L(StringTable.DouyinInstallCablePrompt(), StringTable.DouyinInstallCablePromptUg()),
            L(StringTable.CableInstallNowButton(), StringTable.CableInstallNowButtonUg()),
            L(StringTable.DialogCancelButton(), StringTable.DialogCancelButtonUg()));
        if (!installDriver) return;
        var voicePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.DriverToolsFolderName(), StringTable.VbCableFolderName(), StringTable.VbCableSetupFileName());
        if (!File.Exists(voicePath))
        {
            AlertDialog.Show(
                L(StringTable.CableInstallerMissingTitle(), StringTable.CableInstallerMissingTitleUg()),
                L(StringTable.DouyinDriverInstallerMissing(), StringTable.DouyinDriverInstallerMissingUg()),
                AlertDialog.AlertKind.Error);
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = voicePath;
            startInfo.UseShellExecute = true;
            startInfo.Verb = StringTable.RunAsAdminVerb();
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            using var proc = Process.Start(startInfo);
            if (proc == null) throw new InvalidOperationException(StringTable.DouyinInstallerStartFailed());
            await proc.WaitForExitAsync();
            StatusText = L(StringTable.DouyinDriverInstalledRestartPc(), StringTable.DouyinDriverInstalledRestartPcUg());
        }
        catch { StatusText = L(StringTable.DouyinDriverInstallFailed(), StringTable.DouyinDriverInstallFailedUg()); }
    }

    /// <summary>
    /// Log lines pass through AudioLogSanitizer with a localized fallback text and are added on the
    /// UI thread, with the oldest entries dropped beyond 300.
    /// </summary>
    private void OnLog(string message)
    {
        Dispatch(() =>
        {
            Logs.Add(new LogEntry(AudioLogSanitizer.SanitizeLine(message, L(StringTable.DouyinAudioStatsUpdated(), StringTable.DouyinAudioStatsUpdatedUg()))));
            while (Logs.Count > 300) Logs.RemoveAt(0);
        });
    }

    private void OnAudioStopped()
    {
        Dispatch(() => HandleExpectedAudioStopped());
    }

    /// <summary>
    /// Runs on a pool thread from the stop branch of ToggleAudioAsync; the meter resumes on
    /// whatever device is selected at that moment.
    /// </summary>
    private void StopAndRestartMonitoring()
    {
        _audioBridge.Stop();
        _inputMeter.Start(SelectedInputDeviceNumber);
    }

    /// <summary>
    /// Runs on the UI thread for every Stopped event from the bridge and mirrors the stop branch of
    /// ToggleAudioAsync. It also zeroes both levels so the meters do not freeze at their last
    /// values.
    /// </summary>
    private void HandleExpectedAudioStopped()
    {
        IsRunning = false;
        _auth.StopUsageAsync(StringTable.DouyinAudioProductId());
        ShowTips = true;
        StatusText = L(StringTable.DouyinStopped(), StringTable.DouyinStoppedUg());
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
        // Ticks every second on a pool thread; UptimeTimer_Elapsed therefore marshals its property
        // writes through Dispatch.
        _uptimeTimer = new System.Timers.Timer(1000) { AutoReset = true };
        _uptimeTimer.Elapsed += UptimeTimer_Elapsed;
        _uptimeTimer.Start();
    }

    /// <summary>
    /// Tolerates a timer that was never started, so it also serves to reset Uptime to its
    /// placeholder.
    /// </summary>
    private void StopUptimeTimer()
    {
        _uptimeTimer?.Stop();
        _uptimeTimer?.Dispose();
        _uptimeTimer = null;
        Uptime = StringTable.EmptyFieldDefault();
    }

    /// <summary>
    /// _disposed is set first so queued dispatcher work and late level callbacks become no-ops, and
    /// only then are the timer, the monitor, the meter and the bridge torn down.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        AudioEngineProvider.Instance.SetToggleRunning(StringTable.DouyinAudioEngineToggleId(), false);
        _auth.StopUsageAsync(StringTable.DouyinAudioProductId());
        StopUptimeTimer();
        _microphoneMonitor.Dispose();
        _inputMeter.Dispose();
        _audioBridge.Dispose();
    }

    private void AppendLevel(float peak)
    {
        AudioEngineProvider.Instance.PublishInputLevel(StringTable.DouyinAudioEngineToggleId(), peak);
        AppendLevel(peak, true);
    }

    private void AppendOutputLevel(float peak)
    {
        AudioEngineProvider.Instance.PublishOutputLevel(StringTable.DouyinAudioEngineToggleId(), peak);
        AppendLevel(peak, false);
    }

    /// <summary>
    /// Coalesces high-rate peaks into at most one pending UI update per meter. Each call stores the
    /// clamped peak, but only the call that flips the pending flag from 0 to 1 queues work; the
    /// queued work clears the flag and reads the newest peak.
    /// </summary>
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
        // Without a usable dispatcher the flag is cleared again, so later peaks can still queue an
        // update once one is available.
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
            // Exponential smoothing keeps 55% of the old value; for example, MicLevel 0.2 and a
            // new peak of 0.6 give 0.11 + 0.27 = 0.38.
            if (microphone)
                MicLevel = MicLevel * 0.55d + latest * 0.45d;
            else
                OutputLevel = OutputLevel * 0.55d + latest * 0.45d;
        });
    }

    /// <summary>
    /// Queues an action on the UI thread and drops it when the view model is disposed or the
    /// dispatcher is shutting down. _disposed is checked again at run time because disposal can
    /// happen between queueing and execution. The try only covers scheduling; exceptions inside the
    /// action are not caught here.
    /// </summary>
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
            // Hours come from TotalHours, so runs beyond a day keep counting hours; for example,
            // 3725 seconds gives 1 hour, 2 minutes and 5 seconds, and 45 seconds shows seconds
            // only.
            var diff = DateTime.Now - _startTime;
            var hours = (int)diff.TotalHours;
            var minutes = diff.Minutes;
            var seconds = diff.Seconds;
            var text = hours > 0 ? hours + StringTable.DouyinUptimeHoursUnit() + minutes + StringTable.DouyinUptimeMinutesUnit() + seconds + StringTable.DouyinUptimeSecondsUnit()
                : minutes > 0 ? minutes + StringTable.DouyinUptimeMinutesUnit() + seconds + StringTable.DouyinUptimeSecondsUnit()
                : seconds + StringTable.DouyinUptimeSecondsUnit();
            Dispatch(() =>
            {
                Uptime = text;
                // While running without recent output, the status shows whether mic input is
                // arriving. Once output returns, only a status that still contains one of the
                // waiting markers is replaced by the running text, so other messages are kept.
                if (IsRunning && !_audioBridge.HasRecentOutputSignal)
                    StatusText = _audioBridge.HasInputData ? L(StringTable.DouyinMicAudioWaitingOutput(), StringTable.DouyinMicAudioWaitingOutputUg()) : L(StringTable.DouyinWaitingMicAudio(), StringTable.DouyinWaitingMicAudioUg());
                else if (IsRunning && _audioBridge.HasRecentOutputSignal
                         && (StatusText.Contains(StringTable.DouyinWaitingMicMarker(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.DouyinWaitingMicMarkerUg(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.DouyinWaitingOutputMarker(), StringComparison.Ordinal)
                             || StatusText.Contains(StringTable.DouyinWaitingOutputMarkerUg(), StringComparison.Ordinal)))
                    StatusText = L(StringTable.DouyinRunningSelectVirtualMic(), StringTable.DouyinRunningSelectVirtualMicUg());
            });
        }
        catch { }
    }

    /// <summary>
    /// Values of 0.001 or less show the placeholder. Others are converted with 20·log10 and clamped
    /// to −60…0; for example, 0.1 gives −20 and 0.5 gives about −6.
    /// </summary>
    private static string FormatDecibels(double value)
    {
        if (value <= 0.001) return StringTable.DouyinDecibelPlaceholder();
        var decibels = Math.Clamp(20 * Math.Log10(value), -60, 0);
        return $"{StringTable.DouyinDecibelPrefix()}{decibels.ToString(StringTable.DouyinDecibelNumberFormat())}{StringTable.DouyinDecibelSuffix()}";
    }

    private string L(string cn, string ug) => _isUyghur ? ug : cn;

    /// <summary>
    /// Does nothing when the language is unchanged; raising PropertyChanged with an empty name
    /// tells WPF that every property may have changed, which refreshes all localized and mirrored
    /// bindings.
    /// </summary>
    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur) return;
        _isUyghur = isUyghur;
        OnPropertyChanged(string.Empty);
    }
}
