/*
 * Manages the view state for a video/audio processing screen: the algorithm choice, V3 tuning
 * options, single-file input and output paths, a batch file list, progress, and a timestamped log.
 * The user picks files through dialogs or by passing paths to SetInput and AddBatchFiles, and
 * RouteProcessingAsync sends the chosen paths to the V1, V2 or V3 pipeline. The IsProcessing and
 * IsBatchProcessing flags gate the start commands and algorithm selection, and access also depends
 * on the current user from the AuthService. StopProcessing and StopIfRunning share the
 * cancellation source, stop flag and process handle. The algorithm choice is kept in the current
 * user's registry hive, and every shown text is picked by the Uyghur/Chinese flag.
 */
namespace BrariNia.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariNia.Services;
using global::Localization;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

public partial class VideoProcessViewModel : ObservableObject
{
    // ===== 算法/显示相关状态 =====
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsV1), nameof(IsV2), nameof(IsV3))]
    private VideoProcessAlgorithm selectedAlgorithm = VideoProcessAlgorithm.V3;

    // ===== V3 参数 =====
    private readonly IReadOnlyList<string> RouteOptionList = [
        StringTable.VideoProcessRouteStereo(),
        StringTable.VideoProcessRouteMono(),
        StringTable.VideoProcessRouteSurround51(),
    ];
    /// <summary>
    /// Both option lists are built once, when the object is created, from the string table, so they
    /// keep the language that was active at that time.
    /// </summary>
    private readonly IReadOnlyList<string> LanguageOptionList = [StringTable.VideoProcessLanguageChinese(), StringTable.VideoProcessLanguageUyghur(), StringTable.VideoProcessLanguageEnglish(), StringTable.VideoProcessLanguageJapanese(), StringTable.VideoProcessLanguageKorean()];

    /// <summary>
    /// Starts out equal to the Stereo entry of RouteOptionList, so the bound selection matches an
    /// existing option.
    /// </summary>
    private string v3Route = StringTable.VideoProcessRouteStereo();

    public string SelectedV3Route
    {
        get => v3Route;
        set => SetProperty(ref v3Route, value);
    }

    [ObservableProperty] private bool v3UseMasking = true;
    [ObservableProperty] private bool v3UseSecondaryVoice = true;
    [ObservableProperty] private bool v3UseThirdVoice = true;

    /// <summary>
    /// Starts out equal to the first entry of LanguageOptionList.
    /// </summary>
    private string v3Language = StringTable.VideoProcessLanguageChinese();

    public string SelectedV3Language
    {
        get => v3Language;
        set => SetProperty(ref v3Language, value);
    }

    [ObservableProperty] private double thirdVoiceGain = 3;
    [ObservableProperty] private double maskFloorDb = -6;
    [ObservableProperty] private double duckThresholdDb = -20.7;
    [ObservableProperty] private double secondaryVoiceGain = 3;
    [ObservableProperty] private string maskStrength = StringTable.VideoProcessMaskMedium();
    [ObservableProperty] private double maskLeadSeconds = 12;
    [ObservableProperty] private double maskTailSeconds = 12;
    [ObservableProperty] private bool normalizeAudio = true;
    [ObservableProperty] private bool limitPeaks = true;
    [ObservableProperty] private double targetLoudnessLufs = -14;
    [ObservableProperty] private string v3OutputSuffix = "";
    [ObservableProperty] private double truePeakDb = -7.5;
    private readonly IReadOnlyList<string> MaskStrengthOptionList = [StringTable.VideoProcessMaskLight(), StringTable.VideoProcessMaskMedium(), StringTable.VideoProcessMaskStrong()];

    // ===== 批量处理 =====
    private readonly ObservableCollection<BatchFileItem> batchFileStore = [];
    [ObservableProperty] private string ffmpegOutputText = "";
    [ObservableProperty] private string v2StatusText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TaskProgressStateText))] private string taskProgressState = "";
    [ObservableProperty] private string previewText = "";
    [ObservableProperty] private string lastErrorText = "";
    [ObservableProperty] private string v2ErrorDetails = "";
    [ObservableProperty] private string batchNoteText = "";
    [ObservableProperty] private string reportText = "";
    [ObservableProperty] private string progressDetailText = "";
    private readonly ObservableCollection<LogEntry> logBuffer = [];

    /// <summary>
    /// authService is assigned first because User, CanAccess and IsAlgorithmSelectionEnabled read
    /// it. LoadAlgorithmSetting runs last and sets SelectedAlgorithm through its property, which
    /// also raises the IsV1/IsV2/IsV3 notifications.
    /// </summary>
    public VideoProcessViewModel(AuthService auth, bool isUyghur = false)
    {
        authService = auth;
        isRightToLeft = isUyghur;
        BatchStatusText = Localize(StringTable.VideoProcessDropOrSelectHint(), StringTable.VideoProcessDropOrSelectHintUg());
        LoadAlgorithmSetting();
    }

    [RelayCommand]
    private void SelectAlgorithmV1()
    {
        // Does nothing while the user lacks access or a run is in progress, so the algorithm can't
        // change partway through a job. The new choice is saved straight after it is set.
        if (!IsAlgorithmSelectionEnabled) return;
        SelectedAlgorithm = VideoProcessAlgorithm.V1;
        SaveAlgorithmSetting();
    }
    [RelayCommand]
    private void SelectAlgorithmV2()
    {
        if (!IsAlgorithmSelectionEnabled) return;
        SelectedAlgorithm = VideoProcessAlgorithm.V2;
        SaveAlgorithmSetting();
    }
    [RelayCommand]
    private void SelectAlgorithmV3()
    {
        if (!IsAlgorithmSelectionEnabled) return;
        SelectedAlgorithm = VideoProcessAlgorithm.V3;
        SaveAlgorithmSetting();
    }

    [RelayCommand]
    private void BrowseDecoyAudio()
    {
        // V3DecoyAudioPath is a plain auto-property that raises no notification of its own, so
        // after it is assigned the change is raised by hand for bindings to see it.
        if (!IsAlgorithmSelectionEnabled) return;
        var dialog = new OpenFileDialog
        {
            Title = Localize("选择参考音频（仅用于模型产品化扩特征）", "سايە تاۋۇش تاللاڭ"),
            Filter = StringTable.VideoProcessDecoyAudioFilter()
        };
        if (dialog.ShowDialog() == true)
        {
            V3DecoyAudioPath = dialog.FileName;
            OnPropertyChanged(nameof(V3DecoyAudioPath));
        }
    }

    [RelayCommand]
    private void ClearDecoyAudio()
    {
        if (!IsAlgorithmSelectionEnabled) return;
        // Clearing uses the empty string rather than null, and the change is raised by hand for
        // the same reason as in BrowseDecoyAudio.
        V3DecoyAudioPath = "";
        OnPropertyChanged(nameof(V3DecoyAudioPath));
    }

    private void LoadAlgorithmSetting()
    {
        try
        {
            // A missing key or value gives null, and null matches neither name, so it falls
            // through to V3. The comparison ignores case. Any value other than the V2 or V1 name
            // also becomes V3, and so does any registry exception.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.SettingsRegistryKeyPath());
            var value = key?.GetValue(StringTable.VideoProcessAlgorithmRegistryValue()) as string;
            SelectedAlgorithm = string.Equals(value, StringTable.AlgorithmV2Name(), StringComparison.OrdinalIgnoreCase)
                ? VideoProcessAlgorithm.V2
                : string.Equals(value, StringTable.AlgorithmV1Name(), StringComparison.OrdinalIgnoreCase)
                    ? VideoProcessAlgorithm.V1
                    : VideoProcessAlgorithm.V3;
        }
        catch
        {
            SelectedAlgorithm = VideoProcessAlgorithm.V3;
        }
    }

    private void SaveAlgorithmSetting()
    {
        try
        {
            // CreateSubKey opens the key, or creates it if it doesn't exist. The stored text is
            // the enum member name, and LoadAlgorithmSetting compares it against the string-table
            // algorithm names.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.SettingsRegistryKeyPath());
            key?.SetValue(StringTable.VideoProcessAlgorithmRegistryValue(), SelectedAlgorithm.ToString());
        }
        catch
        {
            // Do not interrupt local processing because a UI preference could not be persisted.
        }
    }

    /// <summary>供上层在 Service 状态变更时强制刷新 UI 绑定</summary>
    public void NotifyMembershipProperties()
    {
        // User and the properties derived from it read authService directly and raise no change
        // events of their own, so a caller that changes the login or membership state must call
        // this method to make the bindings re-read them.
        OnPropertyChanged(StringTable.UserPropertyName());
        OnPropertyChanged(nameof(IsAlgorithmSelectionEnabled));
        OnPropertyChanged(nameof(IsV1));
        OnPropertyChanged(nameof(IsV2));
        OnPropertyChanged(nameof(IsV3));
        OnPropertyChanged(nameof(SelectedAlgorithm));
    }

    /// <summary>
    /// Shows whatever ErrorText holds at the time of the call, with a title in the current
    /// language.
    /// </summary>
    private void ShowErrorAlert() =>
        BrariNia.Views.AlertDialog.Show(
            Localize("提示", "ئەسكەرتىش"),
            ErrorText,
            BrariNia.Views.AlertDialog.AlertKind.Warning);

    // ===== 输入 =====
    [RelayCommand]
    private void BrowseInput()
    {
        // Uses the same extension list in both languages; only the labels differ. A confirmed
        // choice goes through SetInput, which updates all the related state.
        var dialog = new OpenFileDialog
        {
            Title = Localize("选择视频或音频文件", "سىن ياكى ئاۋاز ھۆججىتىنى تاللاڭ"),
            Filter = isRightToLeft
                ? "سىن ھۆججەتلىرى|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.ts;*.mts|ئاۋاز ھۆججەتلىرى|*.mp3;*.wav;*.flac;*.aac;*.ogg;*.m4a;*.wma;*.opus|بارلىق ھۆججەتلەر|*.*"
                : "视频文件|*.mp4;*.mkv;*.avi;*.mov;*.wmv;*.flv;*.webm;*.ts;*.mts|音频文件|*.mp3;*.wav;*.flac;*.aac;*.ogg;*.m4a;*.wma;*.opus|所有文件|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            SetInput(dialog.FileName);
        }
    }

    public void SetInput(string path)
    {
        InputPath = path;
        // A path counts as input only when it is non-empty and the file exists at the time of the
        // call. Setting a new input clears the completion flag and any earlier error.
        HasInput = !string.IsNullOrEmpty(path) && File.Exists(path);
        IsComplete = false;
        HasError = false;
        ErrorText = "";
        StatusText = HasInput ? (isRightToLeft ? "تۈر تۈزۈلدى: " : "已设置: ") + Path.GetFileName(path)
            : Localize("未选择文件", "ھۆججەت تاللانمىدى");
        RefreshStartCommand();
        if (HasInput)
        {
            // For example, C:\v\clip.mov gives C:\v\clip_processed.mp4. When HasInput is false,
            // OutputPath and HasOutput are left as they were.
            var dir = Path.GetDirectoryName(path) ?? "";
            var stem = Path.GetFileNameWithoutExtension(path);
            OutputPath = Path.Combine(dir, stem + "_processed.mp4");
            HasOutput = true;
        }
    }

    [RelayCommand]
    private void BrowseOutput()
    {
        var dialog = new SaveFileDialog
        {
            Title = Localize("保存处理后文件", "بىر تەرەپ قىلىنغان ھۆججەتنى ساقلاڭ"),
            Filter = isRightToLeft
                ? "سىن ھۆججەتلىرى|*.mp4;*.mkv;*.avi;*.mov|ئاۋاز ھۆججەتلىرى|*.mp3;*.wav;*.flac;*.aac;*.ogg;*.m4a|بارلىق ھۆججەتلەر|*.*"
                : "视频文件|*.mp4;*.mkv;*.avi;*.mov|音频文件|*.mp3;*.wav;*.flac;*.aac;*.ogg;*.m4a|所有文件|*.*",
            DefaultExt = StringTable.VideoProcessDefaultExtension(),
            AddExtension = true,
            FileName = Path.GetFileName(OutputPath)
        };
        // InitialDirectory is set only when an output path already exists. Otherwise the dialog
        // opens at its own default folder, with an empty file name.
        if (!string.IsNullOrEmpty(OutputPath))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(OutputPath);
        }
        if (dialog.ShowDialog() == true)
        {
            // The chosen name goes through BuildOutputFilePath, so a name typed without an
            // extension gets the default one.
            OutputPath = BuildOutputFilePath(dialog.FileName);
            HasOutput = true;
        }
    }

    /// <summary>统一处理入口：根据当前 V1/V2/V3 模式分发到对应流程</summary>
    private Task RouteProcessingAsync(string ffmpegPath, string inputPath, string? outputPath)
    {
        // Only V2 and V3 have their own branch; any other value, including V1, runs the V1
        // pipeline.
        return SelectedAlgorithm switch
        {
            VideoProcessAlgorithm.V2 => RunV2PipelineAsync(ffmpegPath, inputPath, outputPath),
            VideoProcessAlgorithm.V3 => RunV3PipelineAsync(ffmpegPath, inputPath, outputPath),
            _ => RunV1PipelineAsync(ffmpegPath, inputPath, outputPath),
        };
    }

    // 兼容 JSON 值的数值与字符串两种写法
    private static string GetJsonString(System.Text.Json.JsonElement el, string name)
    {
        // A missing property gives "". A string is returned as is, and any other kind (number,
        // bool, object) is returned as its JSON text, so 5 becomes "5".
        if (!el.TryGetProperty(name, out var p)) return "";
        return p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() ?? "" : p.ToString();
    }

    private static int GetJsonInt(System.Text.Json.JsonElement el, string name)
    {
        // A JSON number that fits in Int32 is returned directly. Anything else falls back to
        // parsing the string form: "42" gives 42, while 3.5 fails both steps and gives 0. A
        // missing property also gives 0, so 0 can't be told apart from a failure.
        if (el.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number &&
            p.TryGetInt32(out var intValue))
        {
            return intValue;
        }
        return int.TryParse(
            GetJsonString(el, name),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0;
    }

    private static long GetJsonLong(System.Text.Json.JsonElement el, string name)
    {
        // Works the same way as GetJsonInt, but for Int64. A number too large for long, or a
        // non-integer such as "1e3", gives 0.
        if (el.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number &&
            p.TryGetInt64(out var longValue))
        {
            return longValue;
        }
        return long.TryParse(
            GetJsonString(el, name),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0;
    }

    private static double? ParseRegexDouble(string pattern, string text)
    {
        // Multiline makes ^ and $ match at each line. Only capture group 1 is parsed, with the
        // invariant culture, so the pattern must capture the number in its first group. No match,
        // or text in the group that won't parse, gives null.
        var match = System.Text.RegularExpressions.Regex.Match(text, pattern, System.Text.RegularExpressions.RegexOptions.Multiline);
        if (!match.Success || !double.TryParse(
                match.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
        {
            return null;
        }
        return value;
    }

    private static string QuoteArgument(string value)
    {
        // A value with no whitespace and no quote character is returned unchanged. Otherwise each
        // quote is replaced with the escaped form, and the whole value is wrapped in quote
        // characters.
        if (!value.Any(char.IsWhiteSpace) && !value.Contains('"'))
        {
            return value;
        }
        return StringTable.DoubleQuote() + value.Replace(StringTable.DoubleQuote(), StringTable.EscapedQuoteArgument()) + StringTable.DoubleQuote();
    }

    private void UpdateProgress(double percent, string text)
    {
        // The percentage is clamped to 0–100 before it is stored, and the same text goes to both
        // ProgressText and StatusText.
        Progress = Math.Min(100, Math.Max(0, percent));
        ProgressText = text;
        StatusText = text;
        if (IsBatchProcessing && BatchTotal > 0)
        {
            // Overall batch progress counts finished files plus the fraction of the current one.
            // For example, batchIndex 1 with Progress 50 and 4 files gives (1 + 0.5) / 4 × 100 =
            // 37.5. When there is more than one file, the text is prefixed with the one-based
            // position and the total.
            BatchProgress = Math.Clamp((batchIndex + Progress / 100) / BatchTotal * 100, 0, 100);
            BatchProgressText = BatchTotal != 1
                ? isRightToLeft
                    ? $"{batchIndex + 1}{StringTable.VideoProcessBatchCountSeparator()}{BatchTotal}{StringTable.VideoProcessBatchTextSeparator()}{text}"
                    : $"{batchIndex + 1}{StringTable.VideoProcessBatchCountSeparator()}{BatchTotal}{StringTable.VideoProcessBatchTextSeparator()}{text}"
                : text;
        }
    }

    private Task StartProcessAsync(string exePath, string[] args)
    {
        // Runs the tool through RunFfmpegAsync with TimeSpan.Zero and two zero arguments, for
        // calls that track no duration.
        return RunFfmpegAsync(exePath, args, TimeSpan.Zero, 0, 0);
    }

    [RelayCommand]
    private void StopProcessing()
    {
        // The stop flag and the cancellation are set before the kill, so code that checks either
        // one sees the stop even if no process is running. Kill(true) also ends child processes,
        // and a failure to kill is logged instead of thrown.
        stopRequested = true;
        cancellationSource?.Cancel();
        var process = ffmpegProcess;
        if (process != null && !process.HasExited)
        {
            try
            {
                ffmpegProcess!.Kill(true);
                AppendLog(Localize(StringTable.VideoProcessTerminated(), StringTable.VideoProcessTerminatedUg()));
                StatusText = Localize(StringTable.VideoProcessStopped(), StringTable.VideoProcessStoppedUg());
            }
            catch (Exception ex)
            {
                AppendLog(isRightToLeft ? StringTable.VideoProcessTerminateFailedPrefixUg() + ex.Message : StringTable.VideoProcessTerminateFailedPrefix() + ex.Message);
            }
        }
    }

    [RelayCommand]
    private void ClearLogs()
    {
        // The log collection is bound to the UI, so it is cleared through the dispatcher so that
        // calls from worker threads change it on the UI thread.
        Application.Current.Dispatcher.Invoke(Logs.Clear);
    }

    /// <summary>在程序目录及上级目录查找工具，找不到时尝试直接调用</summary>
    internal static string? FindToolPath()
    {
        // Candidates are tried in this order: a tool subfolder under the app directory, the tools
        // folder itself, and then the same subfolder one to five parent levels up. GetFullPath
        // resolves the parent segments, and the first file that exists is returned.
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ToolsFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ParentDirectoryName(), StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
            Path.Combine(baseDir, StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ParentDirectoryName(), StringTable.ToolsFolderName(), StringTable.FfmpegFolderName(), StringTable.FfmpegExeFileName()),
        };
        foreach (var c in candidates)
        {
            var full = Path.GetFullPath(c);
            if (File.Exists(full)) return full;
        }
        // As a last resort, it starts a process named by the tools-folder value with the version
        // option and waits up to 3 seconds. Exit code 0 returns that bare name, which is then
        // resolved through the system search path. If the process is still running, ExitCode
        // throws; that exception, or a failure to start, is swallowed, and the method returns
        // null.
        try
        {
            var psi = new ProcessStartInfo { FileName = StringTable.ToolsFolderName(), Arguments = StringTable.FfmpegVersionOption(),
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            proc?.WaitForExit(3000);
            if (proc?.ExitCode == 0) return StringTable.ToolsFolderName();
        }
        catch { }
        return null;
    }

    private string Localize(string zh, string ug)
    {
        // isRightToLeft is set from the Uyghur flag, so true picks the Uyghur text and false picks
        // the Chinese text.
        return isRightToLeft ? ug : zh;
    }

    public void ApplyLanguage(bool isUyghur)
    {
        // Nothing happens when the language is unchanged. An empty property name tells WPF that
        // every property has changed, so all bindings re-read their values. Texts already stored
        // in properties, such as StatusText, keep the language they were built in.
        if (isRightToLeft == isUyghur) return;
        isRightToLeft = isUyghur;
        OnPropertyChanged(string.Empty);
    }

    public void StopIfRunning()
    {
        // Stops the same way as StopProcessing but silently: it writes no log entry and no status,
        // and ignores any failure to kill, so it can run while the view closes.
        stopRequested = true;
        cancellationSource?.Cancel();
        var process = ffmpegProcess;
        if (process != null && !process.HasExited)
        {
            try
            {
                ffmpegProcess!.Kill(true);
            }
            catch
            {
            }
        }
    }

    // ===== 状态 =====
    private readonly AuthService authService;
    /// <summary>
    /// true means Uyghur is in use: it chooses both the Localize result and the literal filter and
    /// status strings.
    /// </summary>
    private bool isRightToLeft;
    /// <summary>
    /// Set by both stop methods and never reset here.
    /// </summary>
    private bool stopRequested;
    private CancellationTokenSource? cancellationSource;
    /// <summary>
    /// The running tool process, if any; both stop methods kill it.
    /// </summary>
    private Process? ffmpegProcess;
    /// <summary>
    /// Zero-based index of the batch file being processed; UpdateProgress uses it to compute the
    /// overall percentage.
    /// </summary>
    private int batchIndex;
    /// <summary>
    /// Start time of the batch; UpdateBatchProgress uses it to estimate the time left.
    /// </summary>
    private DateTime batchStartedAt;

    [ObservableProperty] private string inputPath = "";
    [ObservableProperty] private string outputPath = "";
    [ObservableProperty] private bool hasInput;
    [ObservableProperty] private bool hasOutput;
    [ObservableProperty] private bool isComplete;
    [ObservableProperty] private bool hasError;
    [ObservableProperty] private string errorText = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private double progress;
    [ObservableProperty] private BatchFileItem? selectedFile;
    [ObservableProperty] private string batchStatusText = "";
    [ObservableProperty] private string batchProgressText = "";
    [ObservableProperty] private string batchEta = "";
    [ObservableProperty] private double batchProgress;
    [ObservableProperty] private int batchSuccess;
    [ObservableProperty] private int batchFailed;

    /// <summary>
    /// Changing either run flag refreshes IsAlgorithmSelectionEnabled and the can-execute state of
    /// both start commands.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAlgorithmSelectionEnabled))]
    [NotifyCanExecuteChangedFor(nameof(StartProcessingCommand), nameof(BatchProcessCommand))]
    private bool isProcessing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAlgorithmSelectionEnabled))]
    [NotifyCanExecuteChangedFor(nameof(StartProcessingCommand), nameof(BatchProcessCommand))]
    private bool isBatchProcessing;

    public BrariNia.Models.User? User => authService.CurrentUser;
    /// <summary>
    /// false when no user is logged in.
    /// </summary>
    public bool CanAccess => User?.CanUseVideoProcessing == true;
    /// <summary>
    /// Gives the not-logged-in text when there is no user; otherwise it gives the text for used-up
    /// video processing.
    /// </summary>
    private string GateReason => User == null
        ? Localize("未登录 — 请先登录", "تىزىملىتىپ كىرمىدىڭىز — ئاۋۋال تىزىملىتىپ كىرىڭ")
        : Localize("视频处理次数已用完，请购买视频日卡或充值", "سىن بىر تەرەپ قىلىش نۆۋىتى تۈگىدى، سىن كۈنلۈك كارتىسى سېتىۋېلىڭ ياكى پۇل قاچىلاڭ");
    public bool IsAlgorithmSelectionEnabled => CanAccess && !IsProcessing && !IsBatchProcessing;
    /// <summary>
    /// true only when neither a single run nor a batch is in progress.
    /// </summary>
    private bool CanStart() => !IsProcessing && !IsBatchProcessing;
    public bool IsV1 => SelectedAlgorithm == VideoProcessAlgorithm.V1;
    public bool IsV2 => SelectedAlgorithm == VideoProcessAlgorithm.V2;
    public bool IsV3 => SelectedAlgorithm == VideoProcessAlgorithm.V3;
    /// <summary>
    /// Mirrors TaskProgressState; the attribute on that field raises the change for this property
    /// too.
    /// </summary>
    public string TaskProgressStateText => TaskProgressState;
    public string V3DecoyAudioPath { get; set; } = "";
    public ObservableCollection<BatchFileItem> BatchFiles => batchFileStore;
    /// <summary>
    /// Computed from the collection and not observable by itself, so code that changes BatchFiles
    /// must raise the BatchTotal change by hand, as AddBatchFiles does.
    /// </summary>
    public int BatchTotal => BatchFiles.Count;
    public ObservableCollection<LogEntry> Logs => logBuffer;

    private void AppendLog(string text) =>
        Application.Current.Dispatcher.Invoke(() => Logs.Add(new LogEntry($"[{DateTime.Now:HH:mm:ss}] {text}")));

    private void RefreshStartCommand() => StartProcessingCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// With no files it shows the drop-or-select hint; otherwise it shows the total, success and
    /// failure counts.
    /// </summary>
    private void UpdateBatchStatusText() => BatchStatusText = BatchTotal == 0
        ? Localize(StringTable.VideoProcessDropOrSelectHint(), StringTable.VideoProcessDropOrSelectHintUg())
        : Localize($"共 {BatchTotal} 个，成功 {BatchSuccess}，失败 {BatchFailed}",
            $"جەمئىي {BatchTotal}، مۇۋەپپەقىيەتلىك {BatchSuccess}، مەغلۇپ {BatchFailed}");

    private void UpdateBatchProgress(int processed)
    {
        // With no files it returns early, which also avoids dividing by zero.
        if (BatchTotal == 0) return;
        BatchProgress = (double)processed / BatchTotal * 100;
        // The time left is the mean time per finished file multiplied by the number of files
        // remaining. For example, 2 of 5 done after 4 minutes gives 2 minutes × 3 = "00:06:00".
        // With nothing processed yet, the estimate is empty.
        BatchEta = processed == 0 ? "" : TimeSpan.FromTicks((DateTime.Now - batchStartedAt).Ticks / processed * (BatchTotal - processed)).ToString(@"hh\:mm\:ss");
    }

    /// <summary>输出路径缺少扩展名时（批量默认的 …_mockup）补上 .mp4；已有扩展名的保持不变。</summary>
    internal static string BuildOutputFilePath(string path)
    {
        // A blank path is returned as given. An extension is kept only when it is longer than the
        // dot alone and has nothing but letters or digits after the dot. So a.mp4 is kept, while
        // clip_mockup or "a.v 2" gets the default extension added.
        if (string.IsNullOrWhiteSpace(path)) return path;
        var ext = Path.GetExtension(path);
        return ext.Length > 1 && ext.Skip(1).All(char.IsLetterOrDigit) ? path : path + StringTable.VideoProcessDefaultExtension();
    }

    public void AddBatchFiles(IEnumerable<string> paths)
    {
        // Files can't be added while a batch runs. A path that matches an existing entry, ignoring
        // case, is skipped, which also removes repeats within a single call. New items start as
        // Pending.
        if (IsBatchProcessing) return;
        foreach (var path in paths)
        {
            if (BatchFiles.Any(f => string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
            BatchFiles.Add(new BatchFileItem(path) { Status = BatchStatus.Pending, StatusText = Localize("等待处理", "بىر تەرەپ قىلىشنى كۈتۈۋاتىدۇ") });
        }
        OnPropertyChanged(nameof(BatchTotal));
        UpdateBatchStatusText();
    }

    [RelayCommand]
    private void SelectBatchFiles()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localize("选择视频文件", "سىن ھۆججىتىنى تاللاڭ"),
            Filter = Localize("视频文件", "سىن ھۆججەتلىرى") + "|*.mp4;*.m4a;*.mov;*.mkv;*.avi;*.webm;*.flv;*.m4v",
            Multiselect = true
        };
        if (dialog.ShowDialog() == true)
        {
            // Multiselect is on, so every chosen file goes to AddBatchFiles in one call, where
            // duplicates are filtered out.
            AddBatchFiles(dialog.FileNames);
        }
    }
}

/// <summary>
/// The order of these members has no effect on loading, because the registry value is stored and
/// read by name.
/// </summary>
public enum VideoProcessAlgorithm { V1, V2, V3 }
