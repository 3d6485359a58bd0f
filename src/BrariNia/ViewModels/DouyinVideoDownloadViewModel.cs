/*
 * Backs a WPF page where pasted share text is resolved into video details and then saved to a
 * file. ResolveAsync checks the session and login token, calls the API and fills the preview
 * properties. DownloadAsync needs a non-empty DownloadUrl from that step. It checks the session
 * before and after the save dialog, then streams the file while reporting progress. Each operation
 * calls CancelWork and creates a fresh _workCts, so starting one operation or calling Clear or
 * StopIfRunning cancels the other. The Uyghur flag selects each pair of strings and also mirrors
 * the layout.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrariNia.Services;
using Localization;

namespace BrariNia.ViewModels
{
 // Resolves a Douyin sharing link, previews the video and saves it to a chosen file.
 public partial class DouyinVideoDownloadViewModel : ObservableObject, IDisposable
 {
 private readonly AuthService _auth;
 private readonly ApiService _api;
 private readonly SettingsService _settings;
 /// <summary>
 /// Read by Text and the layout properties; only ApplyLanguage changes it after construction.
 /// </summary>
 private bool _languageIsUyghur;
 /// <summary>
 /// At most one live source: CancelWork cancels, disposes and nulls it before a resolve or download
 /// creates a new one.
 /// </summary>
 private CancellationTokenSource? _workCts;
 [ObservableProperty] private string _shareText = StringTable.Empty();
 [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = StringTable.Empty();
 /// <summary>
 /// A non-blank value is what makes the view model count as resolved, so emptying it in
 /// ClearPreview disables DownloadCommand.
 /// </summary>
 [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsResolved))] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private string _downloadUrl = StringTable.Empty();
 [ObservableProperty] private string _previewUrl = StringTable.Empty();
 [ObservableProperty] private string _coverUrl = StringTable.Empty();
 [ObservableProperty] private string _videoTitle = StringTable.Empty();
 [ObservableProperty] private string _extension = StringTable.DotMp4();
 [ObservableProperty] private long _fileSize;
 [ObservableProperty] private int _duration;
 /// <summary>
 /// Both busy flags re-query both commands, so neither command can start while the other is
 /// running.
 /// </summary>
 [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ResolveCommand))] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private bool _isResolving;
 [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ResolveCommand))] [NotifyCanExecuteChangedFor(nameof(DownloadCommand))] private bool _isDownloading;
 [ObservableProperty] private double _downloadProgress;
 [ObservableProperty] private string _statusText;

 public DouyinVideoDownloadViewModel(AuthService auth, ApiService api, SettingsService settings, bool isUyghur)
 {
 _auth = auth;
 _api = api;
 _settings = settings;
 _languageIsUyghur = isUyghur;
 // Set here rather than in a field initializer because Text is an instance method that reads the
 // language flag.
 _statusText = Text(StringTable.Ready(), StringTable.ReadyUg());
 }
 public string PageTitle => Text(StringTable.DouyinVideoPageTitle(), StringTable.DouyinVideoPageTitleUg());
 public string PageSubtitle => Text(StringTable.DouyinVideoPageSubtitle(), StringTable.DouyinVideoPageSubtitleUg());
 public string LinkLabel => Text(StringTable.DouyinLinkLabel(), StringTable.DouyinLinkLabelUg());
 public string LinkHint => Text(StringTable.DouyinLinkHint(), StringTable.DouyinLinkHintUg());
 public string SaveFolderLabel => Text(StringTable.DouyinSaveFolderLabel(), StringTable.DouyinSaveFolderLabelUg());
 /// <summary>
 /// Falls back to localized "unset" text when the stored folder is empty or no longer exists;
 /// settings changes are not observable, so callers raise this name themselves.
 /// </summary>
 public string SaveFolderDisplay => Directory.Exists(_settings.Settings.DouyinDownloadFolder) ? _settings.Settings.DouyinDownloadFolder : Text(StringTable.DouyinSaveFolderUnset(), StringTable.DouyinSaveFolderUnsetUg());
 public string SelectFolderToolTip => Text(StringTable.DouyinSelectFolderTip(), StringTable.DouyinSelectFolderTipUg());
 public string ResolveButtonText => IsResolving ? Text(StringTable.DouyinResolving(), StringTable.DouyinResolvingUg()) : Text(StringTable.DouyinResolveButton(), StringTable.DouyinResolveButtonUg());
 /// <summary>
 /// Progress is rounded by the "0" format, so 42.7 shows as 43%; the change hooks at the end of the
 /// class refresh this text.
 /// </summary>
 public string DownloadButtonText => IsDownloading ? Text($"{StringTable.DouyinDownloading()}  {DownloadProgress:0}%", $"{StringTable.DouyinDownloadingUg()}  {DownloadProgress:0}%") : Text(StringTable.DouyinDownloadButton(), StringTable.DouyinDownloadButtonUg());
 public string PreviewTitle => Text(StringTable.DouyinPreviewTitle(), StringTable.DouyinPreviewTitleUg());
 public string EmptyPreviewText => Text(StringTable.DouyinEmptyPreview(), StringTable.DouyinEmptyPreviewUg());
 public string UnsupportedPreviewText => Text(StringTable.DouyinPreviewUnsupported(), StringTable.DouyinPreviewUnsupportedUg());
 public string FullScreenToolTip => Text(StringTable.DouyinFullScreenTip(), StringTable.DouyinFullScreenTipUg());
 public string ExitFullScreenText => Text(StringTable.DouyinExitFullScreen(), StringTable.DouyinExitFullScreenUg());
 public string MuteToolTip => Text(StringTable.DouyinMute(), StringTable.DouyinMuteUg());
 public string PlayToolTip => Text(StringTable.DouyinPlay(), StringTable.DouyinPlayUg());
 public FlowDirection PageFlowDirection => _languageIsUyghur ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
 /// <summary>
 /// Across both languages the workspace lands in the star-sized column and the monitor in the
 /// 310-wide one, because the column indices and widths swap together.
 /// </summary>
 public int WorkspaceColumn => _languageIsUyghur ? 2 : 0;
 public int MonitorColumn => _languageIsUyghur ? 0 : 2;
 public GridLength FirstPageColumnWidth => _languageIsUyghur ? new GridLength(310) : new GridLength(1, GridUnitType.Star);
 public GridLength ThirdPageColumnWidth => _languageIsUyghur ? new GridLength(1, GridUnitType.Star) : new GridLength(310);
 public FontFamily PageFontFamily => _languageIsUyghur ? LanguageSwitchService.UyghurFont : LanguageSwitchService.ChineseFont;
 public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
 public bool IsResolved => !string.IsNullOrWhiteSpace(DownloadUrl);
 /// <summary>
 /// Not raised by the property generator; ResolveAsync and ClearPreview raise it by hand after
 /// setting FileSize and Duration.
 /// </summary>
 public string VideoInfoText
 {
 get
 {
 // Example: FileSize 5242880 gives "5.0 MB"; Duration 75 becomes TimeSpan 00:01:15 before the
 // table's format is applied; Extension ".mp4" shows as "MP4".
 var size = FileSize > 0 ? FormatSize(FileSize) : Text(StringTable.Unknown(), StringTable.UnknownUg());
 var duration = Duration <= 0 ? StringTable.DouyinUnknownDuration() : TimeSpan.FromSeconds(Duration).ToString(StringTable.DouyinDurationFormat());
 return $"{size}{StringTable.VideoInfoSeparator()}{duration}{StringTable.VideoInfoSeparator()}{Extension.TrimStart('.').ToUpperInvariant()}";
 }
 }

 /// <summary>
 /// ShareText edits re-query this through OnShareTextChanged.
 /// </summary>
 private bool CanResolve() => !IsResolving && !IsDownloading && !string.IsNullOrWhiteSpace(ShareText);

 [RelayCommand]
 private void SelectFolder()
 {
 // Without a usable saved folder, the dialog opens in the user's Videos folder.
 var initialDirectory = Directory.Exists(_settings.Settings.DouyinDownloadFolder) ? _settings.Settings.DouyinDownloadFolder : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
 var dialog = new OpenFolderDialog { Title = SelectFolderToolTip, InitialDirectory = initialDirectory, Multiselect = false };
 if (dialog.ShowDialog() != true) return;
 _settings.Settings.DouyinDownloadFolder = dialog.FolderName;
 _settings.SaveSettings();
 OnPropertyChanged(nameof(SaveFolderDisplay));
 }

 [RelayCommand(CanExecute = nameof(CanResolve))]
 private async Task ResolveAsync()
 {
 // Checked before any work starts. A failure shows a warning, and the revoked-session and
 // disabled-account codes also log the user out.
 var session = await _auth.RequireActiveSessionAsync(StringTable.DouyinVideoProductId());
 if (!session.Success) { ErrorMessage = session.Message; Views.AlertDialog.Show(Text(StringTable.Notice(), StringTable.NoticeUg()), ErrorMessage, Views.AlertDialog.AlertKind.Warning); if (session.ErrorCode == StringTable.DouyinSessionRevokedErrorCode() || session.ErrorCode == StringTable.DouyinAccountDisabledErrorCode()) _auth.Logout(); return; }
 var token = _auth.LoginToken;
 // A missing token only sets ErrorMessage; no dialog is shown.
 if (string.IsNullOrWhiteSpace(token)) { ErrorMessage = Text(StringTable.NotLoggedIn(), StringTable.NotLoggedInUg()); return; }
 CancelWork();
 _workCts = new CancellationTokenSource();
 IsResolving = true;
 ErrorMessage = StringTable.Empty();
 // Clearing first empties DownloadUrl, so the old result cannot be downloaded while the new one is
 // being resolved.
 ClearPreview();
 StatusText = Text(StringTable.DouyinResolveStarted(), StringTable.DouyinResolveStartedUg());
 try
 {
 // The token is taken from the new source. Cancelling it through Clear, StopIfRunning or another
 // operation lands in the cancellation handler, which only sets status text and leaves
 // ErrorMessage empty.
 var result = await _api.ResolveDouyinVideoAsync(ShareText.Trim(), token, _workCts!.Token);
 // A null Error falls back to generic localized text; the finally block still resets IsResolving
 // after this return.
 if (!result.Success) { ErrorMessage = result.Error ?? Text(StringTable.DouyinResolveFailed(), StringTable.DouyinResolveFailedUg()); StatusText = ErrorMessage; return; }
 VideoTitle = string.IsNullOrWhiteSpace(result.Title) ? Text(StringTable.DouyinUntitled(), StringTable.DouyinUntitledUg()) : result.Title;
 // The extension is normalized so the save dialog and VideoInfoText only see one of the allowed
 // forms.
 CoverUrl = result.CoverUrl; PreviewUrl = result.PreviewUrl; DownloadUrl = result.DownloadUrl; Extension = NormalizeExtension(result.Extension);
 FileSize = result.FileSize; Duration = result.Duration; OnPropertyChanged(nameof(VideoInfoText));
 StatusText = Text(StringTable.DouyinParsingFinished(), StringTable.DouyinParsingFinishedUg());
 }
 catch (OperationCanceledException) { StatusText = Text(StringTable.DouyinResolveCancelled(), StringTable.DouyinResolveCancelledUg()); }
 catch (Exception e) { ErrorMessage = Text(StringTable.DouyinResolveException(), StringTable.DouyinResolveExceptionUg()) + e.Message; StatusText = ErrorMessage; }
 finally { IsResolving = false; }
 }

 /// <summary>
 /// Requires a resolved result with no work in progress; DownloadUrl and both busy flags notify
 /// this.
 /// </summary>
 private bool CanDownload() => IsResolved && !IsResolving && !IsDownloading;
 [RelayCommand(CanExecute = nameof(CanDownload))]
 private async Task DownloadAsync()
 {
 var session = await _auth.RequireActiveSessionAsync(StringTable.DouyinVideoProductId());
 // Unlike the resolve check, a failure here also clears the preview, so the user must resolve
 // again before downloading.
 if (!session.Success) { ErrorMessage = session.Message; ClearPreview(); Views.AlertDialog.Show(Text(StringTable.Notice(), StringTable.NoticeUg()), ErrorMessage, Views.AlertDialog.AlertKind.Warning); if (session.ErrorCode == StringTable.DouyinSessionRevokedErrorCode() || session.ErrorCode == StringTable.DouyinAccountDisabledErrorCode()) _auth.Logout(); return; }
 // The suggested name is the sanitized title plus the normalized extension. The filter joins a
 // localized label, a pattern built from that extension, and an all-files entry.
 var dialog = new SaveFileDialog
 {
 Title = Text(StringTable.DouyinSaveTitle(), StringTable.DouyinSaveTitleUg()),
 FileName = SanitizeFileName(VideoTitle) + Extension,
 DefaultExt = Extension,
 Filter = Text(StringTable.DouyinSaveVideoFilter(), StringTable.DouyinSaveVideoFilterUg()) + $"{StringTable.SaveFilterOpen()}{Extension}{StringTable.SaveFilterMiddle()}{Extension}{StringTable.SaveFilterClose()}" + Text(StringTable.DouyinSaveAllFilter(), StringTable.DouyinSaveAllFilterUg()) + "|*.*",
 AddExtension = true,
 OverwritePrompt = true
 };
 if (Directory.Exists(_settings.Settings.DouyinDownloadFolder)) dialog.InitialDirectory = _settings.Settings.DouyinDownloadFolder;
 if (dialog.ShowDialog() != true) return;
 // Rechecked after the modal dialog returns, so the download starts only if the session is still
 // active at that moment.
 var savedSession = await _auth.RequireActiveSessionAsync(StringTable.DouyinVideoProductId());
 if (!savedSession.Success) { ErrorMessage = savedSession.Message; ClearPreview(); Views.AlertDialog.Show(Text(StringTable.Notice(), StringTable.NoticeUg()), ErrorMessage, Views.AlertDialog.AlertKind.Warning); if (savedSession.ErrorCode == StringTable.DouyinSessionRevokedErrorCode() || savedSession.ErrorCode == StringTable.DouyinAccountDisabledErrorCode()) _auth.Logout(); return; }
 // The chosen folder is saved before downloading, so it is remembered even if the download later
 // fails or is cancelled.
 var folder = Path.GetDirectoryName(dialog.FileName); if (!string.IsNullOrWhiteSpace(folder)) { _settings.Settings.DouyinDownloadFolder = folder; _settings.SaveSettings(); }
 CancelWork();
 _workCts = new CancellationTokenSource();
 IsDownloading = true;
 DownloadProgress = 0;
 ErrorMessage = StringTable.Empty();
 StatusText = Text(StringTable.DouyinDownloadStarted(), StringTable.DouyinDownloadStartedUg());
 try
 {
 // Progress<double> posts to the context where it was created, here the UI thread, so
 // DownloadProgress is set there; the value is shown as a percentage.
 var progress = new Progress<double>(p => DownloadProgress = p);
 // The file goes to the path the dialog returned, already overwrite-confirmed by the dialog.
 await _api.DownloadDouyinVideoAsync(DownloadUrl, dialog.FileName, progress, _workCts!.Token);
 StatusText = Text(StringTable.DouyinDownloadFinished(), StringTable.DouyinDownloadFinishedUg());
 Views.AlertDialog.Show(Text(StringTable.AlertSuccess(), StringTable.AlertSuccessUg()), Text(StringTable.DouyinFileSaved(), StringTable.DouyinFileSavedUg()) + dialog.FileName, Views.AlertDialog.AlertKind.Success);
 }
 catch (OperationCanceledException) { StatusText = Text(StringTable.DouyinDownloadCancelled(), StringTable.DouyinDownloadCancelledUg()); }
 catch (Exception e) { ErrorMessage = Text(StringTable.DouyinDownloadFailed(), StringTable.DouyinDownloadFailedUg()) + e.Message; StatusText = ErrorMessage; }
 finally { IsDownloading = false; }
 }

 [RelayCommand]
 private void Clear()
 {
 // Cancelling makes a running operation's finally block reset its busy flag.
 CancelWork();
 ShareText = StringTable.Empty();
 ErrorMessage = StringTable.Empty();
 ClearPreview();
 StatusText = Text(StringTable.Ready(), StringTable.ReadyUg());
 }

 private void ClearPreview()
 {
 // Resets every value ResolveAsync fills; the empty DownloadUrl turns IsResolved off and disables
 // DownloadCommand.
 PreviewUrl = StringTable.Empty(); DownloadUrl = StringTable.Empty(); CoverUrl = StringTable.Empty(); VideoTitle = StringTable.Empty();
 FileSize = 0; Duration = 0; Extension = StringTable.DotMp4(); OnPropertyChanged(nameof(VideoInfoText));
 }
 /// <summary>
 /// Exceptions from Cancel are swallowed so that disposing and nulling the source always happen.
 /// </summary>
 private void CancelWork() { try { _workCts?.Cancel(); } catch { } _workCts?.Dispose(); _workCts = null; }
 /// <summary>
 /// Null becomes empty and the value is trimmed and lowercased, so ".MOV " becomes ".mov". A
 /// missing dot prefix is added, and anything outside the four allowed extensions, empty input
 /// included, falls back to DotMp4.
 /// </summary>
 private static string NormalizeExtension(string? value) { var e = (value ?? StringTable.Empty()).Trim().ToLowerInvariant(); if (!e.StartsWith('.')) e = StringTable.DouyinExtensionDot() + e; return e == StringTable.DotMp4() || e == StringTable.DotMov() || e == StringTable.DotM4v() || e == StringTable.DotWebm() ? e : StringTable.DotMp4(); }
 private static string SanitizeFileName(string? value)
 {
 // A blank title uses the default name.
 var name = string.IsNullOrWhiteSpace(value) ? StringTable.DouyinDefaultFileName() : value.Trim();
 // Each invalid file-name character becomes '_', so "a/b?" becomes "a_b_".
 foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
 // Trailing dots are removed and the name is capped at 100 characters, trimming any space left at
 // the cut.
 name = name.Trim().TrimEnd('.'); if (name.Length > 100) name = name.Substring(0, 100).TrimEnd();
 // A name that is empty after cleanup, such as "...", falls back to the default.
 return string.IsNullOrWhiteSpace(name) ? StringTable.DouyinDefaultFileName() : name;
 }
 /// <summary>
 /// Uses 1024-based units with one decimal, so 1536 gives "1.5 KB" and 1023 gives "1023 B";
 /// VideoInfoText only calls it for positive sizes.
 /// </summary>
 private static string FormatSize(long bytes) { if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.0} GB"; if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.0} MB"; if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB"; return $"{bytes} B"; }
 private string Text(string chinese, string uyghur) => _languageIsUyghur ? uyghur : chinese;
 /// <summary>
 /// Keeps ResolveCommand enabled only when there is share text.
 /// </summary>
 partial void OnShareTextChanged(string value) => ResolveCommand.NotifyCanExecuteChanged();
 partial void OnIsResolvingChanged(bool value) => OnPropertyChanged(nameof(ResolveButtonText));
 partial void OnIsDownloadingChanged(bool value) => OnPropertyChanged(nameof(DownloadButtonText));
 partial void OnDownloadProgressChanged(double value) => OnPropertyChanged(nameof(DownloadButtonText));
 /// <summary>
 /// Raising PropertyChanged with an empty name tells bindings that every property changed, so all
 /// localized and layout values are re-read. StatusText and ErrorMessage are stored strings and
 /// keep the language they were built in.
 /// </summary>
 public void ApplyLanguage(bool isUyghur) { if (_languageIsUyghur == isUyghur) return; _languageIsUyghur = isUyghur; OnPropertyChanged(string.Empty); }
 /// <summary>
 /// Unlike Clear, this leaves ShareText and StatusText unchanged.
 /// </summary>
 public void StopIfRunning() { CancelWork(); ClearPreview(); }
 /// <summary>
 /// Disposing only cancels and releases the current work source.
 /// </summary>
 public void Dispose() => CancelWork();
 }
}
