/*
 * Window that announces a new version and, in a second mode, shows download progress. Show fills
 * in the version and changelog text, hides Later when the update is mandatory, and blocks in
 * ShowDialog. It then returns the window so the caller can read ShouldUpdate, which only the
 * Update button sets. ShowProgress hides both choice buttons, reveals the progress panel and
 * returns at once. The caller then feeds SetProgress or ShowDownloadError, which run on the
 * window's dispatcher so a download thread may call them.
 */
using System.Windows;
using BrariNia.Services;

namespace BrariNia.Views;

/// <summary>新版本提示（模态）与下载进度（非模态）窗口。</summary>
public partial class UpdateDialog : Window
{
    /// <summary>
    /// The language is read once, when the window is built, so switching mode later does not
    /// relabel an open dialog.
    /// </summary>
    private readonly bool _uyghur = UiLocalizationService.IsUyghurMode;

    /// <summary>用户选择了“立即更新”。</summary>
    public bool ShouldUpdate { get; private set; }

    private UpdateDialog(string newVersion, string currentVersion, string changelog)
    {
        InitializeComponent();
        UiLocalizationService.ApplyWindowChrome(this);
        Owner = Application.Current?.MainWindow;
        // Without a main window there is no owner to center on, so the window falls back to the
        // screen center.
        if (Owner == null) WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The window can be dragged from anywhere; DragMove throws if the left button is no longer
        // pressed, hence the empty catch.
        MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        TitleText.Text = L("发现新版本", "يېڭى نەشر بار");
        VersionText.Text = $"v{currentVersion} → v{newVersion}";
        ChangelogText.Text = changelog;
        LaterButton.Content = L("稍后", "كېيىن");
        UpdateButton.Content = L("立即更新", "ھازىر يېڭىلاش");
        CloseButton.Content = L("关闭", "تاقاش");
    }

    private string L(string chinese, string uyghur) => _uyghur ? uyghur : chinese;

    public static UpdateDialog Show(string newVersion, string currentVersion, string changelog, bool mandatory)
    {
        var dialog = new UpdateDialog(newVersion, currentVersion, changelog);
        if (mandatory) dialog.LaterButton.Visibility = Visibility.Collapsed;
        dialog.ShowDialog();
        return dialog;
    }

    /// <summary>显示下载进度后立即返回，调用方继续下载。</summary>
    public static UpdateDialog ShowProgress(string newVersion, string currentVersion, string changelog)
    {
        var dialog = new UpdateDialog(newVersion, currentVersion, changelog);
        dialog.LaterButton.Visibility = Visibility.Collapsed;
        dialog.UpdateButton.Visibility = Visibility.Collapsed;
        dialog.ProgressPanel.Visibility = Visibility.Visible;
        dialog.StatusText.Text = dialog.L("正在下载更新...", "يېڭىلانما چۈشۈرۈۋاتىدۇ...");
        dialog.Show();
        return dialog;
    }

    public void SetProgress(UpdateDownloadProgress progress) => OnUi(() =>
    {
        DownloadBar.Value = progress.Percent;
        StatusText.Text = progress.Status;
        DetailText.Text = progress.Detail;
    });

    public void SetProgress(double percent) => OnUi(() => DownloadBar.Value = percent);

    public void ShowDownloadError(string message) => OnUi(() =>
    {
        StatusText.Text = message;
        // SetResourceReference keeps the color tied to the ErrorBrush resource, so a later
        // resource change still reaches this text.
        StatusText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorBrush");
        CloseButton.Visibility = Visibility.Visible;
    });

    private void OnUi(Action action)
    {
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action);
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        ShouldUpdate = true;
        Close();
    }

    /// <summary>
    /// Closing any way other than through the Update button leaves ShouldUpdate false.
    /// </summary>
    private void LaterButton_Click(object sender, RoutedEventArgs e) => Close();
}
