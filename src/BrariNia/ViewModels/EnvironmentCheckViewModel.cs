/*
 * Runs a fixed list of environment checks and shows each result, in Chinese or Uyghur, as an item
 * with a state and a detail line. CheckAsync looks at the server, the login, membership, the audio
 * engine, audio devices, three virtual audio cables, the tool path and the virtual camera, and
 * stores each result through Set by item key. TestAudioAsync records one second from the
 * microphone and plays it back. ExportDiagnosisAsync runs the checks again and zips a text report
 * with the app log. RepairAsync acts on one item, by navigating, opening settings or installing,
 * and then checks again.
 */
using BrariNia.Services;
using App.Audio;
using CommunityToolkit.Mvvm.Input;
using Localization;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrariNia.ViewModels;

public partial class EnvironmentCheckViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly ApiService _api;
    private readonly SettingsService _settings;
    /// <summary>
    /// Read only by ExportDiagnosisAsync, to add the phone session state to the report.
    /// </summary>
    private readonly CameraAssistantViewModel _camera;
    /// <summary>
    /// Chooses between the two strings of every T call and decides the layout; only ApplyLanguage
    /// changes it after construction.
    /// </summary>
    private bool _isUyghur;
    /// <summary>
    /// May be null; the server, login and membership repairs then do nothing and still return
    /// without re-checking.
    /// </summary>
    private readonly Action<string>? _navigate;
    /// <summary>
    /// Replaced at the start of each check after the previous source is cancelled; Dispose cancels
    /// it and clears it.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    private readonly ObservableCollection<EnvironmentCheckItem> _items = new();
    [ObservableProperty] private bool _isChecking;

    public EnvironmentCheckViewModel(AuthService auth, ApiService api, SettingsService settings, CameraAssistantViewModel camera,
        bool isUyghur = false, Action<string>? navigate = null)
    {
        _auth = auth; _api = api; _settings = settings; _camera = camera;
        _isUyghur = isUyghur;
        _navigate = navigate;
        // Overwrites the Chinese hint that the field initializer set, because field initializers
        // run before the constructor body.
        StatusText = T(StringTable.EnvCheckClickStartHint(), StringTable.EnvCheckClickStartHintUg());
        // The order of this array is the order of the items on screen and in the exported report;
        // Set and RepairAsync find items by the first value of each pair.
        var entries = new[]
        {
            (StringTable.EnvCheckServerKey(), StringTable.EnvCheckServerTitle()),
            (StringTable.EnvCheckLoginKey(), StringTable.EnvCheckLoginTitle()),
            (StringTable.EnvCheckVipCenterKey(), StringTable.EnvCheckVipTitle()),
            (StringTable.EnvCheckSvipKey(), StringTable.EnvCheckSvipTitle()),
            (StringTable.EnvCheckAudioCoreKey(), StringTable.EnvCheckAudioCoreTitle()),
            (StringTable.EnvCheckAudioDevicesKey(), StringTable.AudioDevicesLabel()),
            (StringTable.EnvCheckCableAKey(), StringTable.EnvCheckCableATitle()),
            (StringTable.EnvCheckCableCKey(), StringTable.EnvCheckCableCTitle()),
            (StringTable.EnvCheckCableDKey(), StringTable.EnvCheckCableDTitle()),
            (StringTable.EnvCheckToolsKey(), StringTable.FfmpegDisplayName()),
            (StringTable.EnvCheckVirtualCameraKey(), StringTable.EnvCheckVirtualCameraTitle())
        };
        foreach (var entry in entries)
        {
            Items.Add(new EnvironmentCheckItem(entry.Item1, entry.Item2, _isUyghur));
        }
    }
    public ObservableCollection<EnvironmentCheckItem> Items => _items;
    [ObservableProperty] private string _statusText = StringTable.EnvCheckClickStartHint();
    [ObservableProperty] private string _diagnosisPath = StringTable.EnvCheckDefaultDiagnosisPath();

    public string PageTitle => T(StringTable.EnvCheckPageTitle(), StringTable.EnvCheckPageTitleUg());
    public string PageSubtitle => T(StringTable.EnvCheckPageSubtitle(), StringTable.EnvCheckPageSubtitleUg());
    public string DescriptionText => T(StringTable.EnvCheckDescription(), StringTable.EnvCheckDescriptionUg());
    public string FooterText => T(StringTable.EnvCheckExportFooterHint(), StringTable.EnvCheckExportFooterHintUg());
    /// <summary>
    /// In Uyghur mode the page flows right to left, and the properties below swap grid columns 0
    /// and 2 and move the fixed 310-unit width from the third column to the first.
    /// </summary>
    public string FlowDirectionText => _isUyghur ? StringTable.EnvCheckFlowRightToLeft() : StringTable.EnvCheckFlowLeftToRight();
    public int WorkspaceColumn => _isUyghur ? 2 : 0;
    public int MonitorColumn => _isUyghur ? 0 : 2;
    public GridLength FirstPageColumnWidth => _isUyghur ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
    public GridLength ThirdPageColumnWidth => _isUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
    public string CheckButtonText => IsChecking
        ? T(StringTable.EnvCheckCheckingButton(), StringTable.EnvCheckCheckingButtonUg())
        : T(StringTable.EnvCheckStartButton(), StringTable.EnvCheckStartButtonUg());
    public string ExportButtonText => T(StringTable.EnvCheckExportButton(), StringTable.EnvCheckExportButtonUg());
    public string TestButtonText => T(StringTable.EnvCheckTestMicButton(), StringTable.EnvCheckTestMicButtonUg());

    /// <summary>
    /// Checks states in a fixed order: Error first, then Unknown, then Warning. For example, one
    /// Warning item plus one Unknown item gives the not-finished text, not the usable-with-warnings
    /// text.
    /// </summary>
    public string ReadyText
    {
        get
        {
            if (Items.Any(x => x.State == CheckState.Error)) return T(StringTable.EnvCheckErrorsFound(), StringTable.EnvCheckErrorsFoundUg());
            if (Items.Any(x => x.State == CheckState.Unknown)) return T(StringTable.EnvCheckNotFinished(), StringTable.EnvCheckNotFinishedUg());
            if (Items.Any(x => x.State == CheckState.Warning)) return T(StringTable.EnvCheckUsableWithWarnings(), StringTable.EnvCheckUsableWithWarningsUg());
            return T(StringTable.EnvCheckAllReady(), StringTable.EnvCheckAllReadyUg());
        }
    }

    private string T(string chinese, string uyghur) => _isUyghur ? uyghur : chinese;
    /// <summary>
    /// Does nothing when the language is unchanged. Raising PropertyChanged with an empty name
    /// tells WPF bindings that every property changed, so all the computed texts are read again.
    /// StatusText keeps whatever string it was last given.
    /// </summary>
    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur) return;
        _isUyghur = isUyghur;
        foreach (var item in Items) item.ApplyLanguage(isUyghur);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Maps a Chinese title to its Uyghur counterpart by exact string comparison. For the cable and
    /// tool titles it returns the same string it was given, and any text with no match falls
    /// through to the Uyghur virtual-camera title.
    /// </summary>
    internal static string ResolveLabel(string text)
    {
        if (text == StringTable.EnvCheckServerTitle()) return StringTable.EnvCheckServerTitleUg();
        if (text == StringTable.EnvCheckLoginTitle()) return StringTable.EnvCheckLoginTitleUg();
        if (text == StringTable.EnvCheckVipTitle()) return StringTable.EnvCheckVipTitleUg();
        if (text == StringTable.EnvCheckSvipTitle()) return StringTable.EnvCheckSvipTitleUg();
        if (text == StringTable.AudioDevicesLabel()) return StringTable.AudioDevicesLabelUg();
        if (text == StringTable.EnvCheckCableATitle()) return StringTable.EnvCheckCableATitle();
        if (text == StringTable.EnvCheckAudioCoreTitle()) return StringTable.EnvCheckAudioCoreTitleUg();
        if (text == StringTable.EnvCheckCableCTitle()) return StringTable.EnvCheckCableCTitle();
        if (text == StringTable.EnvCheckCableDTitle()) return StringTable.EnvCheckCableDTitle();
        if (text == StringTable.FfmpegDisplayName()) return StringTable.FfmpegDisplayName();
        return StringTable.EnvCheckVirtualCameraTitleUg();
    }

    [RelayCommand]
    public async Task CheckAsync()
    {
        // A second call while a check is running returns at once; ExportDiagnosisAsync and
        // RepairAsync depend on this when they call in.
        if (IsChecking) return;
        _refreshCts?.Cancel();
        _refreshCts = new CancellationTokenSource();
        IsChecking = true;
        StatusText = T(StringTable.EnvCheckCheckingStatus(), StringTable.EnvCheckCheckingStatusUg());
        try
        {
            // Runs even when nobody is logged in, so the user id passed may be null; only the
            // Success flag of the dashboard is used.
            var dashboard = await _api.GetClientDashboardAsync(_auth.CurrentUser?.Id, _auth.LoginToken);
            Set(StringTable.EnvCheckServerKey(), dashboard.Success ? CheckState.Ok : CheckState.Error, dashboard.Success
                ? T(StringTable.EnvCheckServerOk(), StringTable.EnvCheckServerOkUg())
                : T(StringTable.EnvCheckServerUnreachable(), StringTable.EnvCheckServerUnreachableUg()));
            var user = _auth.CurrentUser;
            Set(StringTable.EnvCheckLoginKey(), user != null ? CheckState.Ok : CheckState.Error, user != null
                ? T(StringTable.EnvCheckLoggedInPrefix() + user.Username, StringTable.EnvCheckLoggedInPrefixUg() + user.Username)
                : T(StringTable.EnvCheckNotLoggedIn(), StringTable.EnvCheckNotLoggedInUg()));
            // An active trial counts as both VIP and SVIP. In the detail text the trial wins over
            // days left, so a trial user who also has VIP sees the trial text. Missing membership
            // is only a Warning.
            var hasVip = user?.IsTrialActive == true || (user?.IsVipActive ?? false);
            Set(StringTable.EnvCheckVipCenterKey(), hasVip ? CheckState.Ok : CheckState.Warning, user?.IsTrialActive == true
                ? T(StringTable.EnvCheckTrialActive(), StringTable.EnvCheckTrialActiveUg())
                : user?.IsVipActive == true
                    ? T($"{StringTable.EnvCheckDaysLeftPrefix()}{user.VipDaysLeft}{StringTable.EnvCheckDaysLeftSuffix()}", $"{StringTable.EnvCheckDaysLeftPrefixUg()}{user.VipDaysLeft}{StringTable.EnvCheckDaysLeftSuffixUg()}")
                    : T(StringTable.EnvCheckVipInactive(), StringTable.EnvCheckVipInactiveUg()));
            var hasSvip = user?.IsTrialActive == true || (user?.IsSvipActive ?? false);
            Set(StringTable.EnvCheckSvipKey(), hasSvip ? CheckState.Ok : CheckState.Warning, user?.IsTrialActive == true
                ? T(StringTable.EnvCheckTrialActive(), StringTable.EnvCheckTrialActiveUg())
                : user?.IsSvipActive == true
                    ? T($"{StringTable.EnvCheckDaysLeftPrefix()}{user.SvipDaysLeft}{StringTable.EnvCheckDaysLeftSuffix()}", $"{StringTable.EnvCheckDaysLeftPrefixUg()}{user.SvipDaysLeft}{StringTable.EnvCheckDaysLeftSuffixUg()}")
                    : T(StringTable.EnvCheckSvipInactive(), StringTable.EnvCheckSvipInactiveUg()));
            try
            {
                // Runs on the thread pool. Any failure is logged and shown on the audio-core item
                // only, so the checks after it still run.
                await Task.Run(AudioProcessor.EnsureLoaded);
                Set(StringTable.EnvCheckAudioCoreKey(), CheckState.Ok, T(StringTable.EnvCheckAudioCoreLoaded(), StringTable.EnvCheckAudioCoreLoadedUg()));
            }
            catch (Exception ex)
            {
                var analysis = StartupException.Create(ex, Grade.Engine);
                AppLog.Warn(StringTable.EnvCheckLogCategory(), analysis);
                Set(StringTable.EnvCheckAudioCoreKey(), CheckState.Error, analysis.ToDisplayString(_isUyghur));
            }
            var inputs = AudioDeviceHelper.EnumerateWaveInNames().ToList();
            var hasRender = AudioDeviceHelper.HasRenderDevice();
            // The state depends only on whether a playback device exists. The count shown is never
            // below 1: with no input devices enumerated, Math.Max(1, 0) still shows 1.
            Set(StringTable.EnvCheckAudioDevicesKey(), hasRender ? CheckState.Ok : CheckState.Error, hasRender
                ? T($"{StringTable.EnvCheckInputDevicesPrefix()}{Math.Max(1, inputs.Count)}{StringTable.EnvCheckInputDevicesSuffix()}", $"{Math.Max(1, inputs.Count)}{StringTable.EnvCheckInputDevicesSuffixUg()}")
                : T(StringTable.EnvCheckNoPlaybackDevice(), StringTable.EnvCheckNoPlaybackDeviceUg()));
            // For each cable, the state comes from testing the item key, while the detail text
            // comes from DescribeAudioDriver testing the device prefix plus the lowercased letter.
            Set(StringTable.EnvCheckCableAKey(), AudioDeviceHelper.RenderDeviceExists(StringTable.EnvCheckCableAKey()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.EnvCheckCableALetter()));
            Set(StringTable.EnvCheckCableCKey(), AudioDeviceHelper.RenderDeviceExists(StringTable.EnvCheckCableCKey()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.EnvCheckCableCLetter()));
            Set(StringTable.EnvCheckCableDKey(), AudioDeviceHelper.RenderDeviceExists(StringTable.EnvCheckCableDKey()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.EnvCheckCableDLetter()));
            var ffmpegPath = VideoProcessViewModel.FindToolPath();
            Set(StringTable.EnvCheckToolsKey(), ffmpegPath != null ? CheckState.Ok : CheckState.Warning, ffmpegPath != null
                ? T(StringTable.EnvCheckFfmpegFoundPrefix() + ffmpegPath, StringTable.EnvCheckFfmpegFoundPrefixUg() + ffmpegPath)
                : T(StringTable.EnvCheckFfmpegNotFound(), StringTable.EnvCheckFfmpegNotFoundUg()));
            // A missing tool or an unregistered virtual camera is a Warning, not an Error, so
            // ReadyText can still report the usable state.
            var vcamRegistered = VirtualCameraRepairService.IsRegistered(null);
            Set(StringTable.EnvCheckVirtualCameraKey(), vcamRegistered ? CheckState.Ok : CheckState.Warning, vcamRegistered
                ? T(StringTable.EnvCheckVirtualCameraRegistered(), StringTable.EnvCheckVirtualCameraRegisteredUg())
                : T(StringTable.EnvCheckVirtualCameraNotRegistered(), StringTable.EnvCheckVirtualCameraNotRegisteredUg()));
            // Reached only if no step threw. An exception from the server or device calls skips
            // the remaining checks, keeps the results already set and shows the failure text
            // instead.
            StatusText = ReadyText;
        }
        catch (Exception ex) { StatusText = T(StringTable.EnvCheckFailedPrefix() + ex.Message, StringTable.EnvCheckFailedPrefixUg() + ex.Message); }
        finally { IsChecking = false; }
    }
    [RelayCommand]
    private async Task TestAudioAsync()
    {
        try
        {
            // The beep plays before recording starts. Recording and playback both run on the
            // thread pool, and PlaySync blocks that thread until the sound ends.
            SystemSounds.Beep.Play();
            var tempPath = Path.Combine(Path.GetTempPath(), $"{StringTable.EnvCheckMicTestFilePrefix()}{Guid.NewGuid().ToString(StringTable.EnvCheckGuidFormatN())}{StringTable.EnvCheckWavExtension()}");
            await Task.Run(() => RecordOneSecondTest(tempPath));
            await Task.Run(() => { using var player = new SoundPlayer(tempPath); player.Load(); player.PlaySync(); });
            // The result of deleting the temp file is ignored, so a file still held open does not
            // turn a good test into a failure.
            try { File.Delete(tempPath); } catch { }
            StatusText = T(StringTable.EnvCheckMicTestDone(), StringTable.EnvCheckMicTestDoneUg());
            // A good round trip marks the audio-devices item Ok, whatever the last CheckAsync
            // found for it.
            Set(StringTable.EnvCheckAudioDevicesKey(), CheckState.Ok, T(StringTable.EnvCheckMicRecordPlaybackOk(), StringTable.EnvCheckMicRecordPlaybackOkUg()));
        }
        catch { StatusText = T(StringTable.EnvCheckMicTestFailed(), StringTable.EnvCheckMicTestFailedUg()); }
    }

    /// <summary>
    /// Records in 44,100 Hz, 16-bit mono PCM, which is 88,200 bytes per second, handed over in 100
    /// ms buffers of 8,820 bytes each. The handler writes each buffer to the WAV file as it
    /// arrives.
    /// </summary>
    private static void RecordOneSecondTest(string path)
    {
        using var stopped = new ManualResetEventSlim(false);
        using var waveIn = new WaveInEvent { WaveFormat = new WaveFormat(44100, 16, 1), BufferMilliseconds = 100 };
        using var waveWriter = new WaveFileWriter(path, waveIn.WaveFormat);
        waveIn.DataAvailable += (_, args) => waveWriter.Write(args.Buffer, 0, args.BytesRecorded);
        // StopRecording returns before the last buffers are delivered. Waiting on this event, for
        // at most 2 seconds, lets the final DataAvailable calls write before the writer is
        // disposed.
        waveIn.RecordingStopped += (_, _) => stopped.Set();
        waveIn.StartRecording();
        Thread.Sleep(1000);
        waveIn.StopRecording();
        stopped.Wait(TimeSpan.FromSeconds(2));
        // A file no longer than 44 bytes, the size of a canonical PCM WAV header, is treated as
        // containing no sound, and the exception reaches the caller's catch.
        if (!File.Exists(path) || new FileInfo(path).Length <= 44) throw new InvalidOperationException(StringTable.EnvCheckMicNoSoundRecorded());
    }
    [RelayCommand]
    private async Task ExportDiagnosisAsync()
    {
        try
        {
            // Refreshes the item states so the report reflects them. If a check is already
            // running, this returns at once and the report uses the states as they stand.
            await CheckAsync();
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.EnvCheckDiagnosisFolderName());
            Directory.CreateDirectory(root);
            // The stamp names both the working folder and the zip. If the same stamp occurs again,
            // the zip already exists, CreateFromDirectory throws, and the catch shows the
            // export-failed text.
            var stamp = DateTime.Now.ToString(StringTable.EnvCheckDiagnosisStampFormat());
            var folder = Path.Combine(root, stamp);
            Directory.CreateDirectory(folder);
            var sb = new StringBuilder().AppendLine(StringTable.EnvCheckReportTitle())
                .AppendLine($"{StringTable.EnvCheckReportVersionLabel()}{UpdateService.CurrentVersion}")
                .AppendLine($"{StringTable.EnvCheckReportSystemLabel()}{Environment.OSVersion.VersionString}")
                .AppendLine($"{StringTable.EnvCheckReportServerLabel()}{_settings.Settings.BackendBase}")
                .AppendLine($"{StringTable.EnvCheckReportInputDevicesLabel()}{string.Join(StringTable.EnvCheckReportListSeparator(), AudioDeviceHelper.EnumerateWaveInNames().Select(x => x.Item2))}")
                .AppendLine($"{StringTable.EnvCheckReportOutputDevicesLabel()}{string.Join(StringTable.EnvCheckReportListSeparator(), AudioDeviceHelper.EnumerateWaveOutNames().Select(x => x.Item2))}")
                .AppendLine($"{StringTable.EnvCheckReportPhoneSessionLabel()}{(_camera.HasPhoneSession ? _camera.PhoneConnectionStateText + StringTable.EnvCheckReportPhoneSeparator() + _camera.PhoneSessionRemainingText : StringTable.EnvCheckReportNoPhoneSession())}")
                .AppendLine($"{StringTable.EnvCheckReportTimeLabel()}{DateTimeOffset.Now.ToString(StringTable.EnvCheckReportTimeFormat())}");
            // Writes one line per item in display order; the state is written as the enum member
            // name.
            foreach (var item in Items) sb.AppendLine($"{item.Title}{StringTable.EnvCheckReportStateSeparator()}{item.State}{StringTable.EnvCheckReportDetailSeparator()}{item.Detail}");
            File.WriteAllText(Path.Combine(folder, StringTable.EnvCheckDiagnosisFileName()), sb.ToString(), Encoding.UTF8);
            var log = AppLog.LogPath;
            // Copies the log only if it exists, and overwrites a copy of the same name.
            if (File.Exists(log)) File.Copy(log, Path.Combine(folder, StringTable.EnvCheckAppLogFileName()), true);
            var zip = Path.Combine(root, StringTable.EnvCheckDiagnosisZipPrefix() + stamp + StringTable.EnvCheckZipExtension());
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip);
            // Only the zip is kept. The working folder is deleted after it is compressed, and
            // DiagnosisPath points at the zip.
            Directory.Delete(folder, true);
            DiagnosisPath = zip;
            StatusText = T(StringTable.EnvCheckDiagnosisExportedPrefix() + zip, StringTable.EnvCheckDiagnosisExportedPrefixUg() + zip);
        }
        catch (Exception ex) { StatusText = T(StringTable.EnvCheckExportFailedPrefix() + ex.Message, StringTable.EnvCheckExportFailedPrefixUg() + ex.Message); }
    }

    /// <summary>
    /// A key with no matching item is ignored, but ReadyText is still notified, because any state
    /// change can change the overall summary.
    /// </summary>
    private void Set(string key, CheckState state, string detail)
    {
        var item = Items.FirstOrDefault(x => x.Key == key);
        item?.Set(state, detail);
        OnPropertyChanged(StringTable.EnvCheckReadyTextProperty());
    }
    [RelayCommand]
    private async Task RepairAsync(EnvironmentCheckItem item)
    {
        if (item == null) return;
        try
        {
            // The navigation and sound-settings repairs return early and skip the re-check at the
            // end; the install, tool and camera branches, and unmatched keys, fall through to
            // CheckAsync.
            if (item.Key == StringTable.EnvCheckServerKey()) { _navigate?.Invoke(StringTable.EnvCheckSettingsPageKey()); return; }
            if (item.Key == StringTable.EnvCheckLoginKey()) { _navigate?.Invoke(StringTable.EnvCheckLoginKey()); return; }
            if (item.Key == StringTable.EnvCheckVipCenterKey() || item.Key == StringTable.EnvCheckSvipKey())
            {
                _navigate?.Invoke(StringTable.EnvCheckVipCenterKey());
                return;
            }
            if (item.Key == StringTable.EnvCheckAudioDevicesKey()) {
                Process.Start(new ProcessStartInfo(StringTable.EnvCheckSoundControlPanel()) { UseShellExecute = true });
                StatusText = T(StringTable.EnvCheckSoundSettingsOpened(), StringTable.EnvCheckSoundSettingsOpenedUg());
                return;
            }
            if (item.Key == StringTable.EnvCheckCableAKey() || item.Key == StringTable.EnvCheckCableCKey() || item.Key == StringTable.EnvCheckCableDKey())
            {
                // The card letter is the last character of the key, uppercased, and is compared
                // with the cable letter strings to choose the driver name and source pair. D and C
                // have their own pairs, and any other letter, such as A, uses the third pair.
                var card = item.Key[^1].ToString().ToUpperInvariant();
                StatusText = T(StringTable.EnvCheckCableInstallingPrefix() + card + StringTable.EnvCheckCableInstallingSuffix(), StringTable.EnvCheckCableNamePrefix() + card + StringTable.EnvCheckCableInstallingSuffixUg());
                var driverName = card == StringTable.EnvCheckCableDLetter() ? StringTable.EnvCheckVideoLiveName() : card == StringTable.EnvCheckCableCLetter()
                    ? StringTable.EnvCheckCameraAssistantName()
                    : StringTable.EnvCheckDouyinRelayName();
                var driverSource = card == StringTable.EnvCheckCableDLetter() ? StringTable.EnvCheckVideoLiveNameUg() : card == StringTable.EnvCheckCableCLetter()
                    ? StringTable.EnvCheckCameraAssistantNameUg()
                    : StringTable.EnvCheckDouyinRelayNameUg();
                await DriverInstaller.EnsureCableInstalledAsync(card, driverName, driverSource, _isUyghur);
            }
            else if (item.Key == StringTable.EnvCheckToolsKey()) {
                // Creates the folder under the application base directory if it is missing, then
                // opens it in the shell so a tool can be placed there.
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.EnvCheckToolsKey(), StringTable.EnvCheckFfmpegFolderName());
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            else if (item.Key == StringTable.EnvCheckVirtualCameraKey())
            {
                StatusText = T(StringTable.EnvCheckVirtualCameraRepairing(), StringTable.EnvCheckVirtualCameraRepairingUg());
                // Passes a default cancellation token, so the repair cannot be cancelled from
                // here; its Detail text replaces the status as given.
                var result = await VirtualCameraRepairService.RepairAsync(_isUyghur ? StringTable.EnvCheckUyghurLanguageCode() : StringTable.EnvCheckChineseLanguageCode(), default);
                StatusText = result.Detail;
            }
            await CheckAsync();
        }
        catch (Exception ex) { StatusText = T(StringTable.EnvCheckRepairFailedPrefix() + ex.Message, StringTable.EnvCheckRepairFailedPrefixUg() + ex.Message);
        }
    }

    /// <summary>
    /// Raises only the ReadyText change, so membership changes made elsewhere update the summary
    /// without running the checks again.
    /// </summary>
    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(StringTable.EnvCheckReadyTextProperty());
    }

    /// <summary>
    /// Leaves the field null, so a second call finds nothing and does nothing.
    /// </summary>
    public void Dispose()
    {
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    /// <summary>
    /// Returns the missing text or the installed text for a cable letter. The device name tested is
    /// the cable prefix plus the letter in lowercase, while the letter shown keeps the case it was
    /// given.
    /// </summary>
    private string DescribeAudioDriver(string card)
    {
        if (!AudioDeviceHelper.RenderDeviceExists(StringTable.EnvCheckCableDevicePrefix() + card.ToLowerInvariant()))
        {
            return T(StringTable.EnvCheckCableMissingPrefix() + card + StringTable.EnvCheckCableMissingSuffix(), StringTable.EnvCheckCableNamePrefix() + card + StringTable.EnvCheckCableMissingSuffixUg());
        }
        return T(StringTable.EnvCheckCableNamePrefix() + card + StringTable.EnvCheckCableInstalledSuffix(), StringTable.EnvCheckCableNamePrefix() + card + StringTable.EnvCheckCableInstalledSuffixUg());
    }

    /// <summary>
    /// CheckButtonText is computed from IsChecking, so it needs its own change notification
    /// whenever the generated IsChecking setter changes the value.
    /// </summary>
    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(StringTable.EnvCheckCheckButtonTextProperty());
}
