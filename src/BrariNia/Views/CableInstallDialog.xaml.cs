/*
 * Shows a modal picker between two virtual audio cables and returns "C", "D", or null when
 * dismissed. Each cable button records its letter and sets DialogResult to true before closing.
 * ShowSelect reads SelectedCable only when DialogResult is true. ApplyLanguage relocalizes the
 * window only for ug-CN.
 */
using BrariNia.Services;
using System.Windows;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace BrariNia.Views;

/// <summary>虚拟音频安装选择弹窗 — 填补"用户选哪个?"的信息缺口。</summary>
public partial class CableInstallDialog : Window
{
    /// <summary>用户选了哪个: "C" 或 "D"</summary>
    public string? SelectedCable { get; private set; }

    public CableInstallDialog()
    {
        InitializeComponent();
        ApplyLanguage();
        MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
        KeyDown += (_, e) => { if (e.Key == WpfKey.Escape) Close(); };
    }

    private void ApplyLanguage()
    {
        // Any language other than ug-CN returns early and keeps the markup's text, font and
        // left-to-right layout.
        if (!string.Equals(App.SettingsService.Settings.Language, "ug-CN", System.StringComparison.OrdinalIgnoreCase)) return;
        CloseButton.ToolTip = "تاقاش";
        FontFamily = LanguageSwitchService.UyghurFont;
        FlowDirection = FlowDirection.RightToLeft;
        TitleText.Text = "ۋىرتۇئال ئاۋاز كارتىسىنى تاللاڭ";
        MessageText.Text = "كامېرا ياردەمچىسى CABLE-C، شىپىڭخاۋ جىبو CABLE-D ئىشلىتىدۇ. C+D قوزغاتقۇچ بوغچىسىنى قاچىلاڭ.";
        MessageText.TextAlignment = System.Windows.TextAlignment.Left;
        CableCTipText.Text = "كامېرا ياردەمچىسى";
        CableDTipText.Text = "شىپىڭخاۋ جىبو";
        CancelButton.Content = "بىكار قىلىش";
    }

    /// <summary>显示选择弹窗并返回 C 或 D。取消则返回 null。</summary>
    public static string? ShowSelect()
    {
        var dlg = new CableInstallDialog();
        var owner = Application.Current?.MainWindow;
        dlg.Owner = owner;
        // Owner is assigned even when it is null, and centering on the screen covers that case.
        if (owner is null) dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Cancel, Escape and the close button leave DialogResult unset, which gives null here.
        return dlg.ShowDialog() == true ? dlg.SelectedCable : null;
    }

    private void CableC_Click(object sender, RoutedEventArgs e)
    {
        SelectedCable = "C";
        DialogResult = true;
        Close();
    }

    private void CableD_Click(object sender, RoutedEventArgs e)
    {
        SelectedCable = "D";
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
