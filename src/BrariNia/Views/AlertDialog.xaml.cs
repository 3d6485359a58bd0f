/*
 * Provides modal message boxes and confirm boxes, all built by Create. Create localizes the
 * chrome, fills in the title, message and a default OK label, then styles the icon by AlertKind.
 * Show gives the box the main window as owner when there is one, and ShowOrphan always centers it
 * on the screen with no owner. ShowConfirm shows the cancel button and reports whether OK was
 * pressed. Uyghur mode is read from settings again on every call rather than cached.
 */
using System.Windows;
using System.Windows.Media.Animation;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;

namespace BrariNia.Views;

public partial class AlertDialog : Window
{
    public enum AlertKind { Warning, Error, Info, Success }
    /// <summary>
    /// Only the OK button sets this; Cancel, Escape and the close button all leave it false, and
    /// ShowConfirm returns it.
    /// </summary>
    private bool _confirmed;

    private AlertDialog()
    {
        InitializeComponent();
        // DragMove throws if the left button is already released, so the exception is swallowed.
        MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                Close();
        };
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        _confirmed = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Show an alert without an owning window. Never reaches
    /// Application.Current.MainWindow or Owner.
    /// </summary>
    public static void ShowOrphan(string title, string message, AlertKind kind = AlertKind.Info)
    {
        var dlg = Create(title, message, kind);
        dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
    }

    /// <summary>
    /// 显示通知弹窗。
    /// </summary>
    public static void Show(string title, string message, AlertKind kind = AlertKind.Warning)
    {
        var dlg = Create(title, message, kind);
        // When MainWindow is null, Owner stays null and the next line centers the box on the
        // screen instead.
        dlg.Owner = Application.Current?.MainWindow;
        if (dlg.Owner == null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dlg.ShowDialog();
    }

    /// <summary>
    /// 显示带确认/取消的弹窗，返回用户是否点击了确认。
    /// </summary>
    public static bool ShowConfirm(string title, string message,
                                   string confirmLabel = "确认",
                                   string cancelLabel = "取消")
    {
        var dlg = Create(title, message, AlertKind.Warning);
        dlg.Owner = Application.Current?.MainWindow;
        if (dlg.Owner == null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // In Uyghur mode only the default Chinese labels are swapped, and a caller's own text is
        // kept. For example, confirmLabel "删除" stays "删除" while the default cancel label becomes
        // Uyghur.
        dlg.OkButton.Content = IsUyghurMode() && confirmLabel == "确认" ? "جەزملەش" : confirmLabel;
        dlg.CancelButton.Content = IsUyghurMode() && cancelLabel == "取消" ? "بىكار قىلىش" : cancelLabel;
        // Only confirm boxes force the cancel button to be visible; Show and ShowOrphan leave it
        // as the markup sets it.
        dlg.CancelButton.Visibility = Visibility.Visible;
        dlg.ShowDialog();
        // The field is read after ShowDialog returns, when the window is closed but the field
        // still holds the choice.
        return dlg._confirmed;
    }

    /// <summary>
    /// 高风险操作确认弹窗,与 <see cref="ShowConfirm"/> 相同。
    /// </summary>
    public static bool ShowWarningConfirm(string title, string message,
                                          string confirmLabel = "确认",
                                          string cancelLabel = "取消")
        => ShowConfirm(title, message, confirmLabel, cancelLabel);

    private static AlertDialog Create(string title, string message, AlertKind kind)
    {
        var dlg = new AlertDialog();
        // The chrome is localized first, and ShowConfirm later overwrites the OK label set below,
        // so its labels win.
        dlg.ApplyLanguageChrome();
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.OkButton.Content = IsUyghurMode() ? "بىلدىم" : "知道了";
        ApplyKind(dlg, kind);
        return dlg;
    }

    private void ApplyLanguageChrome()
    {
        // This runs for every language; only the alignment and margin below are Uyghur-specific.
        BrariNia.Services.UiLocalizationService.ApplyWindowChrome(this);
        if (!IsUyghurMode()) return;
        TitleText.TextAlignment = System.Windows.TextAlignment.Left;
        MessageText.TextAlignment = System.Windows.TextAlignment.Left;
        IconCircle.Margin = new System.Windows.Thickness(14, 0, 0, 0);
    }

    private static bool IsUyghurMode()
        => string.Equals(App.SettingsService?.Settings.Language, "ug-CN", System.StringComparison.OrdinalIgnoreCase);

    private static void ApplyKind(AlertDialog dlg, AlertKind kind)
    {
        switch (kind)
        {
            case AlertKind.Warning:
                dlg.IconText.Text = "\uE7BA";  // WarningSolid (most precise)
                // SetResourceReference looks up the brush by key at run time and follows later
                // changes to that resource.
                dlg.IconText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AlertWarningForegroundBrush");
                dlg.IconCircle.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "AmberAlpha10Brush");
                break;
            case AlertKind.Error:
                dlg.IconText.Text = "\uE711";  // Cancel circle
                dlg.IconText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorBrush");
                dlg.IconCircle.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "RedAlpha12Brush");
                break;
            case AlertKind.Success:
                dlg.IconText.Text = "\uE73E";  // CheckMark
                dlg.IconText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SuccessBrush");
                dlg.IconCircle.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "GreenAlpha10Brush");
                break;
            // Info, and any AlertKind value outside the named members, falls through to this
            // branch.
            default: // Info
                dlg.IconText.Text = "\uE946";  // Info circle
                dlg.IconText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "InputLevelFillBrush");
                dlg.IconCircle.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "BlueBgBrush");
                break;
        }
    }
}
