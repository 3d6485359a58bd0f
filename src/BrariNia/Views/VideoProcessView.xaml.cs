/*
 * Code-behind for a batch video view that accepts dropped or picked media files, passes them to
 * the view model, and previews the first accepted file in a MediaElement with play/pause, restart,
 * mute and a seekable progress slider. A 300 ms timer polls the player position into the slider
 * and time text. Two flags are shared by every handler: one tracks whether the preview is playing,
 * which drives the play/pause toggle and its icon, and one marks a slider drag so timer ticks do
 * not overwrite the value the user is dragging.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BrariNia.Services;
using BrariNia.ViewModels;
using BrariNia.Views;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace BrariNia.Views;

public partial class VideoProcessView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Entries are lowercase with the leading dot, matching what IsVideoFile builds, so ".MP4" is
    /// accepted too.
    /// </summary>
    private static readonly string[] SupportedExtensions = { ".mp4", ".m4a", ".mov", ".mkv", ".avi", ".webm", ".flv", ".m4v" };
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// MediaElement exposes no playing state, so this flag is kept in step with every Play and
    /// Pause call.
    /// </summary>
    private bool _previewIsPlaying;
    /// <summary>
    /// True from mouse-down to mouse-up on the slider; meanwhile UpdatePreviewProgress leaves the
    /// slider value alone and ValueChanged shows the dragged time.
    /// </summary>
    private bool _isSeekingPreview;

    public VideoProcessView()
    {
        InitializeComponent();
        Loaded += (_, _) => UiLocalizationService.Apply(this);
        // Started on each play; only a failure or StopPreviewPlayer stops it, so it keeps ticking
        // after a pause or after the media ends.
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _previewTimer.Tick += (_, _) => UpdatePreviewProgress();
        Unloaded += (_, _) => StopPreviewPlayer();
    }

    private void OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // A drop shows Copy if at least one path has a supported extension, so mixed drops are
        // allowed.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) && e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] files && files.Any(IsVideoFile)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) || e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        if (DataContext is not VideoProcessViewModel vm) return;
        // Only supported files reach the view model, and the first one is previewed; dropping
        // a.txt and b.mkv adds b.mkv and plays it.
        var accepted = files.Where(IsVideoFile).ToArray();
        if (accepted.Length == 0) return;
        vm.AddBatchFiles(accepted);
        PreviewPlayer.Source = new Uri(accepted[0]);
        PreviewPlayer.Play();
    }

    private void DropZone_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is VideoProcessViewModel vm)
            vm.SelectBatchFilesCommand.Execute(null);
    }

    private void PreviewMedia_Opened(object sender, RoutedEventArgs e)
    {
        // NaturalDuration is first known once media opens, so the slider maximum is set here and
        // the timer starts.
        PreviewPlayer.Position = TimeSpan.Zero;
        PreviewPlayer.Play();
        _previewIsPlaying = true;
        _previewTimer.Start();
        UpdatePreviewButtons();
        UpdatePreviewProgress();
    }

    private void PreviewMedia_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (sender is not MediaElement player)
            return;
        // Rewinding and pausing at the end means the next Play starts from the beginning.
        player.Position = TimeSpan.Zero;
        player.Pause();
        _previewIsPlaying = false;
        UpdatePreviewButtons();
        UpdatePreviewProgress();
    }

    private void PreviewMedia_Failed(object sender, ExceptionRoutedEventArgs e)
    {
        _previewIsPlaying = false;
        _previewTimer.Stop();
        // The failure text follows the language setting: Uyghur, otherwise Chinese.
        PreviewTimeText.Text = LanguageSwitchService.IsUyghur(App.SettingsService.Settings.Language) ? "ئالدىن كۆرگىلى بولمىدى" : "无法预览";
        UpdatePreviewButtons();
    }

    private void StopPreviewPlayer()
    {
        _previewTimer.Stop();
        _previewIsPlaying = false;
        // Any exception from Stop is swallowed so unloading never throws.
        try
        {
            PreviewPlayer.Stop();
        }
        catch { }
    }

    private void PreviewPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_previewIsPlaying)
        {
            PreviewPlayer.Pause();
            _previewIsPlaying = false;
        }
        else
        {
            PreviewPlayer.Play();
            _previewIsPlaying = true;
            _previewTimer.Start();
        }
        UpdatePreviewButtons();
    }

    private void PreviewRestart_Click(object sender, RoutedEventArgs e)
    {
        PreviewPlayer.Position = TimeSpan.Zero;
        PreviewPlayer.Play();
        _previewIsPlaying = true;
        _previewTimer.Start();
        UpdatePreviewButtons();
        UpdatePreviewProgress();
    }

    private void PreviewMute_Click(object sender, RoutedEventArgs e)
    {
        PreviewPlayer.IsMuted = !PreviewPlayer.IsMuted;
        UpdatePreviewButtons();
    }

    private void PreviewProgress_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _isSeekingPreview = true;
    }

    private void PreviewProgress_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Seeking before the flag clears keeps the refresh inside SeekPreviewToSlider from
        // resetting the slider to the old position.
        SeekPreviewToSlider();
        _isSeekingPreview = false;
    }

    private void PreviewProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isSeekingPreview)
            UpdatePreviewTimeText(TimeSpan.FromSeconds(e.NewValue), GetPreviewDuration());
    }

    private void SeekPreviewToSlider()
    {
        var duration = GetPreviewDuration();
        // With no known duration, the slider position has no meaning, so the drag is ignored.
        if (duration.TotalSeconds <= 0)
            return;
        PreviewPlayer.Position = TimeSpan.FromSeconds(PreviewProgressSlider.Value);
        UpdatePreviewProgress();
    }

    private void UpdatePreviewProgress()
    {
        var duration = GetPreviewDuration();
        if (duration.TotalSeconds <= 0)
        {
            // Without a duration the slider is reset to an empty 0–1 range.
            PreviewProgressSlider.Maximum = 1;
            PreviewProgressSlider.Value = 0;
            PreviewTimeText.Text = "00:00 / 00:00";
            return;
        }

        PreviewProgressSlider.Maximum = duration.TotalSeconds;
        if (!_isSeekingPreview)
            PreviewProgressSlider.Value = Math.Min(duration.TotalSeconds, PreviewPlayer.Position.TotalSeconds);
        UpdatePreviewTimeText(PreviewPlayer.Position, duration);
    }

    private TimeSpan GetPreviewDuration()
    {
        return PreviewPlayer.NaturalDuration.HasTimeSpan ? PreviewPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
    }

    private void UpdatePreviewTimeText(TimeSpan position, TimeSpan duration)
    {
        PreviewTimeText.Text = $"{FormatPreviewTime(position)} / {FormatPreviewTime(duration)}";
    }

    private static string FormatPreviewTime(TimeSpan time)
    {
        // 75 seconds gives "01:15"; 3725 seconds gives "1:02:05".
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    private void UpdatePreviewButtons()
    {
        PreviewPlayPauseIcon.Text = _previewIsPlaying ? "Ⅱ" : "▶";
        PreviewMuteIcon.Text = PreviewPlayer.IsMuted ? "×" : "●";
        // The mute button is dimmed to 0.78 opacity while muted.
        PreviewMuteButton.Opacity = PreviewPlayer.IsMuted ? 0.78 : 1;
    }

    private static bool IsVideoFile(string path)
    {
        // A path with no extension yields an empty string and is rejected.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return SupportedExtensions.Contains(ext);
    }
}
