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
    private readonly CameraAssistantViewModel _camera;
    private bool _isUyghur;
    private readonly Action<string>? _navigate;
    private CancellationTokenSource? _refreshCts;
    private readonly ObservableCollection<EnvironmentCheckItem> _items = new();
    [ObservableProperty] private bool _isChecking;

    public EnvironmentCheckViewModel(AuthService auth, ApiService api, SettingsService settings, CameraAssistantViewModel camera,
        bool isUyghur = false, Action<string>? navigate = null)
    {
        _auth = auth; _api = api; _settings = settings; _camera = camera;
        _isUyghur = isUyghur;
        _navigate = navigate;
        StatusText = T(StringTable.LazyString1220(), StringTable.LazyString1221());
        var entries = new[]
        {
            (StringTable.LazyString1222(), StringTable.LazyString827()),
            (StringTable.LazyString957(), StringTable.LazyString1223()),
            (StringTable.LazyString430(), StringTable.LazyString1224()),
            (StringTable.LazyString1225(), StringTable.LazyString1226()),
            (StringTable.LazyString1182(), StringTable.LazyString1227()),
            (StringTable.LazyString1228(), StringTable.LazyString516()),
            (StringTable.LazyString1086(), StringTable.LazyString1229()),
            (StringTable.LazyString1230(), StringTable.LazyString1231()),
            (StringTable.LazyString1232(), StringTable.LazyString1233()),
            (StringTable.LazyString1234(), StringTable.LazyString585()),
            (StringTable.LazyString761(), StringTable.LazyString1235())
        };
        foreach (var entry in entries)
        {
            Items.Add(new EnvironmentCheckItem(entry.Item1, entry.Item2, _isUyghur));
        }
    }
    public ObservableCollection<EnvironmentCheckItem> Items => _items;
    [ObservableProperty] private string _statusText = StringTable.LazyString1220();
    [ObservableProperty] private string _diagnosisPath = StringTable.LazyString302();

    public string PageTitle => T(StringTable.LazyString1196(), StringTable.LazyString1197());
    public string PageSubtitle => T(StringTable.LazyString1198(), StringTable.LazyString1199());
    public string DescriptionText => T(StringTable.LazyString1200(), StringTable.LazyString1201());
    public string FooterText => T(StringTable.LazyString1202(), StringTable.LazyString1203());
    public string FlowDirectionText => _isUyghur ? StringTable.LazyString345() : StringTable.LazyString344();
    public int WorkspaceColumn => _isUyghur ? 2 : 0;
    public int MonitorColumn => _isUyghur ? 0 : 2;
    public GridLength FirstPageColumnWidth => _isUyghur ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
    public GridLength ThirdPageColumnWidth => _isUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
    public string CheckButtonText => IsChecking
        ? T(StringTable.LazyString1206(), StringTable.LazyString1207())
        : T(StringTable.LazyString1204(), StringTable.LazyString1205());
    public string ExportButtonText => T(StringTable.LazyString1208(), StringTable.LazyString1209());
    public string TestButtonText => T(StringTable.LazyString1210(), StringTable.LazyString1211());

    public string ReadyText
    {
        get
        {
            if (Items.Any(x => x.State == CheckState.Error)) return T(StringTable.LazyString1212(), StringTable.LazyString1213());
            if (Items.Any(x => x.State == CheckState.Unknown)) return T(StringTable.LazyString1214(), StringTable.LazyString1215());
            if (Items.Any(x => x.State == CheckState.Warning)) return T(StringTable.LazyString1216(), StringTable.LazyString1217());
            return T(StringTable.LazyString1218(), StringTable.LazyString1219());
        }
    }

    private string T(string chinese, string uyghur) => _isUyghur ? uyghur : chinese;
    public void ApplyLanguage(bool isUyghur)
    {
        if (_isUyghur == isUyghur) return;
        _isUyghur = isUyghur;
        foreach (var item in Items) item.ApplyLanguage(isUyghur);
        OnPropertyChanged(string.Empty);
    }

    internal static string ResolveLabel(string text)
    {
        if (text == StringTable.LazyString827()) return StringTable.LazyString828();
        if (text == StringTable.LazyString1223()) return StringTable.LazyString1236();
        if (text == StringTable.LazyString1224()) return StringTable.LazyString1237();
        if (text == StringTable.LazyString1226()) return StringTable.LazyString1238();
        if (text == StringTable.LazyString516()) return StringTable.LazyString908();
        if (text == StringTable.LazyString1229()) return StringTable.LazyString1229();
        if (text == StringTable.LazyString1227()) return StringTable.LazyString1239();
        if (text == StringTable.LazyString1231()) return StringTable.LazyString1231();
        if (text == StringTable.LazyString1233()) return StringTable.LazyString1233();
        if (text == StringTable.LazyString585()) return StringTable.LazyString585();
        return StringTable.LazyString1240();
    }

    [RelayCommand]
    public async Task CheckAsync()
    {
        if (IsChecking) return;
        _refreshCts?.Cancel();
        _refreshCts = new CancellationTokenSource();
        IsChecking = true;
        StatusText = T(StringTable.LazyString5900(), StringTable.LazyString5901());
        try
        {
            var dashboard = await _api.GetClientDashboardAsync(_auth.CurrentUser?.Id, _auth.LoginToken);
            Set(StringTable.LazyString1222(), dashboard.Success ? CheckState.Ok : CheckState.Error, dashboard.Success
                ? T(StringTable.LazyString5904(), StringTable.LazyString832())
                : T(StringTable.LazyString5902(), StringTable.LazyString5903()));
            var user = _auth.CurrentUser;
            Set(StringTable.LazyString957(), user != null ? CheckState.Ok : CheckState.Error, user != null
                ? T(StringTable.LazyString5907() + user.Username, StringTable.LazyString5908() + user.Username)
                : T(StringTable.LazyString5905(), StringTable.LazyString5906()));
            var hasVip = user?.IsTrialActive == true || (user?.IsVipActive ?? false);
            Set(StringTable.LazyString430(), hasVip ? CheckState.Ok : CheckState.Warning, user?.IsTrialActive == true
                ? T(StringTable.LazyString5914(), StringTable.LazyString5915())
                : user?.IsVipActive == true
                    ? T($"{StringTable.LazyString5911()}{user.VipDaysLeft}{StringTable.LazyString5912()}", $"{StringTable.LazyString5913()}{user.VipDaysLeft}{StringTable.LazyString2256()}")
                    : T(StringTable.LazyString5909(), StringTable.LazyString5910()));
            var hasSvip = user?.IsTrialActive == true || (user?.IsSvipActive ?? false);
            Set(StringTable.LazyString1225(), hasSvip ? CheckState.Ok : CheckState.Warning, user?.IsTrialActive == true
                ? T(StringTable.LazyString5914(), StringTable.LazyString5915())
                : user?.IsSvipActive == true
                    ? T($"{StringTable.LazyString5911()}{user.SvipDaysLeft}{StringTable.LazyString5912()}", $"{StringTable.LazyString5913()}{user.SvipDaysLeft}{StringTable.LazyString2256()}")
                    : T(StringTable.LazyString5916(), StringTable.LazyString5917()));
            try
            {
                await Task.Run(AudioProcessor.EnsureLoaded);
                Set(StringTable.LazyString1182(), CheckState.Ok, T(StringTable.LazyString5918(), StringTable.LazyString5919()));
            }
            catch (Exception ex)
            {
                var analysis = StartupException.Create(ex, Grade.Engine);
                AppLog.Warn(StringTable.LazyString5438(), analysis);
                Set(StringTable.LazyString1182(), CheckState.Error, analysis.ToDisplayString(_isUyghur));
            }
            var inputs = AudioDeviceHelper.EnumerateWaveInNames().ToList();
            var hasRender = AudioDeviceHelper.HasRenderDevice();
            Set(StringTable.LazyString1228(), hasRender ? CheckState.Ok : CheckState.Error, hasRender
                ? T($"{StringTable.LazyString5921()}{Math.Max(1, inputs.Count)}{StringTable.LazyString5922()}", $"{Math.Max(1, inputs.Count)}{StringTable.LazyString5923()}")
                : T(StringTable.LazyString1872(), StringTable.LazyString5920()));
            Set(StringTable.LazyString1086(), AudioDeviceHelper.RenderDeviceExists(StringTable.LazyString1086()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.LazyString2588()));
            Set(StringTable.LazyString1230(), AudioDeviceHelper.RenderDeviceExists(StringTable.LazyString1230()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.LazyString5924()));
            Set(StringTable.LazyString1232(), AudioDeviceHelper.RenderDeviceExists(StringTable.LazyString1232()) ? CheckState.Ok : CheckState.Error, DescribeAudioDriver(StringTable.LazyString5925()));
            var ffmpegPath = VideoProcessViewModel.FindToolPath();
            Set(StringTable.LazyString1234(), ffmpegPath != null ? CheckState.Ok : CheckState.Warning, ffmpegPath != null
                ? T(StringTable.LazyString5928() + ffmpegPath, StringTable.LazyString5929() + ffmpegPath)
                : T(StringTable.LazyString5926(), StringTable.LazyString5927()));
            var vcamRegistered = VirtualCameraRepairService.IsRegistered(null);
            Set(StringTable.LazyString761(), vcamRegistered ? CheckState.Ok : CheckState.Warning, vcamRegistered
                ? T(StringTable.LazyString5932(), StringTable.LazyString5933())
                : T(StringTable.LazyString5930(), StringTable.LazyString5931()));
            StatusText = ReadyText;
        }
        catch (Exception ex) { StatusText = T(StringTable.LazyString5716() + ex.Message, StringTable.LazyString5717() + ex.Message); }
        finally { IsChecking = false; }
    }
    [RelayCommand]
    private async Task TestAudioAsync()
    {
        try
        {
            SystemSounds.Beep.Play();
            var tempPath = Path.Combine(Path.GetTempPath(), $"{StringTable.LazyString5963()}{Guid.NewGuid().ToString(StringTable.LazyString2664())}{StringTable.LazyString2433()}");
            await Task.Run(() => RecordOneSecondTest(tempPath));
            await Task.Run(() => { using var player = new SoundPlayer(tempPath); player.Load(); player.PlaySync(); });
            try { File.Delete(tempPath); } catch { }
            StatusText = T(StringTable.LazyString5964(), StringTable.LazyString5965());
            Set(StringTable.LazyString1228(), CheckState.Ok, T(StringTable.LazyString5966(), StringTable.LazyString5967()));
        }
        catch { StatusText = T(StringTable.LazyString5968(), StringTable.LazyString5969()); }
    }

    private static void RecordOneSecondTest(string path)
    {
        using var stopped = new ManualResetEventSlim(false);
        using var waveIn = new WaveInEvent { WaveFormat = new WaveFormat(44100, 16, 1), BufferMilliseconds = 100 };
        using var waveWriter = new WaveFileWriter(path, waveIn.WaveFormat);
        waveIn.DataAvailable += (_, args) => waveWriter.Write(args.Buffer, 0, args.BytesRecorded);
        waveIn.RecordingStopped += (_, _) => stopped.Set();
        waveIn.StartRecording();
        Thread.Sleep(1000);
        waveIn.StopRecording();
        stopped.Wait(TimeSpan.FromSeconds(2));
        if (!File.Exists(path) || new FileInfo(path).Length <= 44) throw new InvalidOperationException(StringTable.LazyString1241());
    }
    [RelayCommand]
    private async Task ExportDiagnosisAsync()
    {
        try
        {
            await CheckAsync();
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.LazyString5934());
            Directory.CreateDirectory(root);
            var stamp = DateTime.Now.ToString(StringTable.LazyString5935());
            var folder = Path.Combine(root, stamp);
            Directory.CreateDirectory(folder);
            var sb = new StringBuilder().AppendLine(StringTable.LazyString5936())
                .AppendLine($"{StringTable.LazyString5937()}{UpdateService.CurrentVersion}")
                .AppendLine($"{StringTable.LazyString5938()}{Environment.OSVersion.VersionString}")
                .AppendLine($"{StringTable.LazyString5939()}{_settings.Settings.BackendBase}")
                .AppendLine($"{StringTable.LazyString5940()}{string.Join(StringTable.LazyString5941(), AudioDeviceHelper.EnumerateWaveInNames().Select(x => x.Item2))}")
                .AppendLine($"{StringTable.LazyString5942()}{string.Join(StringTable.LazyString5941(), AudioDeviceHelper.EnumerateWaveOutNames().Select(x => x.Item2))}")
                .AppendLine($"{StringTable.LazyString5943()}{(_camera.HasPhoneSession ? _camera.PhoneConnectionStateText + StringTable.LazyString5945() + _camera.PhoneSessionRemainingText : StringTable.LazyString5944())}")
                .AppendLine($"{StringTable.LazyString5946()}{DateTimeOffset.Now.ToString(StringTable.LazyString5947())}");
            foreach (var item in Items) sb.AppendLine($"{item.Title}{StringTable.LazyString2612()}{item.State}{StringTable.LazyString5948()}{item.Detail}");
            File.WriteAllText(Path.Combine(folder, StringTable.LazyString5949()), sb.ToString(), Encoding.UTF8);
            var log = AppLog.LogPath;
            if (File.Exists(log)) File.Copy(log, Path.Combine(folder, StringTable.LazyString5430()), true);
            var zip = Path.Combine(root, StringTable.LazyString5950() + stamp + StringTable.LazyString2632());
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip);
            Directory.Delete(folder, true);
            DiagnosisPath = zip;
            StatusText = T(StringTable.LazyString5951() + zip, StringTable.LazyString5952() + zip);
        }
        catch (Exception ex) { StatusText = T(StringTable.LazyString5886() + ex.Message, StringTable.LazyString5887() + ex.Message); }
    }

    private void Set(string key, CheckState state, string detail)
    {
        var item = Items.FirstOrDefault(x => x.Key == key);
        item?.Set(state, detail);
        OnPropertyChanged(StringTable.LazyString1242());
    }
    [RelayCommand]
    private async Task RepairAsync(EnvironmentCheckItem item)
    {
        if (item == null) return;
        try
        {
            if (item.Key == StringTable.LazyString1222()) { _navigate?.Invoke(StringTable.LazyString1750()); return; }
            if (item.Key == StringTable.LazyString957()) { _navigate?.Invoke(StringTable.LazyString957()); return; }
            if (item.Key == StringTable.LazyString430() || item.Key == StringTable.LazyString1225())
            {
                _navigate?.Invoke(StringTable.LazyString430());
                return;
            }
            if (item.Key == StringTable.LazyString1228()) {
                Process.Start(new ProcessStartInfo(StringTable.LazyString5953()) { UseShellExecute = true });
                StatusText = T(StringTable.LazyString5954(), StringTable.LazyString5955());
                return;
            }
            if (item.Key == StringTable.LazyString1086() || item.Key == StringTable.LazyString1230() || item.Key == StringTable.LazyString1232())
            {
                var card = item.Key[^1].ToString().ToUpperInvariant();
                StatusText = T(StringTable.LazyString5956() + card + StringTable.LazyString5957(), StringTable.LazyString1246() + card + StringTable.LazyString5958());
                var driverName = card == StringTable.LazyString5925() ? StringTable.LazyString819() : card == StringTable.LazyString5924()
                    ? StringTable.LazyString608()
                    : StringTable.LazyString815();
                var driverSource = card == StringTable.LazyString5925() ? StringTable.LazyString820() : card == StringTable.LazyString5924()
                    ? StringTable.LazyString609()
                    : StringTable.LazyString816();
                await DriverInstaller.EnsureCableInstalledAsync(card, driverName, driverSource, _isUyghur);
            }
            else if (item.Key == StringTable.LazyString1234()) {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.LazyString1234(), StringTable.LazyString1611());
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            else if (item.Key == StringTable.LazyString761())
            {
                StatusText = T(StringTable.LazyString5959(), StringTable.LazyString5960());
                var result = await VirtualCameraRepairService.RepairAsync(_isUyghur ? StringTable.LazyString308() : StringTable.LazyString309(), default);
                StatusText = result.Detail;
            }
            await CheckAsync();
        }
        catch (Exception ex) { StatusText = T(StringTable.LazyString5961() + ex.Message, StringTable.LazyString5962() + ex.Message);
        }
    }

    public void NotifyMembershipProperties()
    {
        OnPropertyChanged(StringTable.LazyString1242());
    }

    public void Dispose()
    {
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    private string DescribeAudioDriver(string card)
    {
        if (!AudioDeviceHelper.RenderDeviceExists(StringTable.LazyString1243() + card.ToLowerInvariant()))
        {
            return T(StringTable.LazyString1244() + card + StringTable.LazyString1245(), StringTable.LazyString1246() + card + StringTable.LazyString1247());
        }
        return T(StringTable.LazyString1246() + card + StringTable.LazyString1248(), StringTable.LazyString1246() + card + StringTable.LazyString1249());
    }

    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(StringTable.LazyString1250());
}
