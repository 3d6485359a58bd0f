/*
 * Main application window with its own title bar, corner shape and Windows native (DWM) title bar
 * colours, a tray icon, and a saved size and position. The constructor builds the tray icon,
 * restores the saved bounds and applies the shape; once a native handle exists, the DWM colours
 * are applied, and both are applied again on every state change. Closing saves the bounds and,
 * unless a full quit is under way or tray minimising is turned off, hides the window to the tray
 * instead. The `_forceQuit` flag joins the tray menu's quit item to the `Closing` handler, so
 * shutdown is not cancelled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.Linq;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using BitmapCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using BrariNia.Views;

namespace BrariNia.Views
{
    public partial class MainWindow : Window
    {
        private bool _startupOverlayPlayed;
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private bool _trayTipShown;
        private bool _forceQuit;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int pvAttribute, int cbAttribute);

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a window, so this flag makes the reveal run only
            // once.
            if (_startupOverlayPlayed) return;
            _startupOverlayPlayed = true;

            if (MainContentHost != null)
            {
                MainContentHost.Opacity = 1;
            }

            App.LogStartup("MainWindow_Loaded: static shell ready");
        }

        public MainWindow()
        {
            InitializeComponent();
            // The native handle does not exist until `SourceInitialized`, so calling this from the
            // constructor would find a zero handle and return early.
            SourceInitialized += (_, _) => ApplyNativeTitleBar();

            InitTray();
            RestoreWindowPosition();
            ApplyWindowShape();
        }

        private void ApplyNativeTitleBar()
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;

                bool dark = Services.ThemeService.IsDark(App.SettingsService?.Settings.Theme);
                int darkMode = dark ? 1 : 0;

                // Attributes 19 and 20 both get the same 0/1 dark flag.
                DwmSetWindowAttribute(hwnd, 19, ref darkMode, 4);
                DwmSetWindowAttribute(hwnd, 20, ref darkMode, 4);

                // The values are packed as Win32 COLORREF, 0x00BBGGRR; for example, (23, 32, 50)
                // becomes 23 | 32<<8 | 50<<16 = 3285015.
                int caption = dark ? ToColorRef(23, 32, 50) : ToColorRef(224, 235, 250);
                int border = dark ? ToColorRef(65, 83, 110) : ToColorRef(204, 217, 233);
                int text = dark ? ToColorRef(238, 246, 255) : ToColorRef(24, 43, 66);
                int cornerRound = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33, ref cornerRound, 4); // DWMWA_WINDOW_CORNER_PREFERENCE
                DwmSetWindowAttribute(hwnd, 34, ref border, 4);      // DWMWA_BORDER_COLOR
                DwmSetWindowAttribute(hwnd, 35, ref caption, 4);     // DWMWA_CAPTION_COLOR
                DwmSetWindowAttribute(hwnd, 36, ref text, 4);        // DWMWA_TEXT_COLOR
            }
            catch
            {
            }
        }

        /// <summary>
        /// The red channel goes in the low byte and blue in the third byte, which is the order DWM
        /// expects for its colour attributes.
        /// </summary>
        private static int ToColorRef(byte r, byte g, byte b) => r | (g << 8) | (b << 16);

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Both the shape and the DWM colours are applied again on every state change, so
            // maximise, restore and minimise each refresh them.
            ApplyWindowShape();
            ApplyNativeTitleBar();
        }

        private void ApplyWindowShape()
        {
            bool maximized = WindowState == WindowState.Maximized;
            // A maximized window fills the work area, so the rounded corners and 1px border are
            // dropped and the content reaches the screen edges.
            var outerRadius = maximized ? new CornerRadius(0) : new CornerRadius(12);
            var borderThickness = maximized ? new Thickness(0) : new Thickness(1);

            if (WindowRoot != null)
            {
                WindowRoot.BorderThickness = borderThickness;
                WindowRoot.Padding = new Thickness(0);
                WindowRoot.CornerRadius = outerRadius;
            }

            if (WindowFrame != null)
            {
                WindowFrame.Margin = new Thickness(0);
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void TitleDrag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                MaximizeRestore_Click(sender, e);
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                // `DragMove` throws when the left button is no longer down, and such failures are
                // swallowed so that a late mouse event cannot crash the window.
                try { DragMove(); } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Only the DWM caption, border and text colours are refreshed here; the corner shape does
        /// not depend on the theme.
        /// </summary>
        public void RefreshThemeChrome()
        {
            ApplyNativeTitleBar();
        }

        private void InitTray()
        {
            System.Drawing.Icon? trayIcon = null;
            try
            {
                // The app icon is loaded from the `icon.png` resource and converted through an
                // HICON. Any failure leaves `trayIcon` null, and the stock application icon is
                // used instead.
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icon.png"));
                if (resource != null)
                {
                    using var bitmap = new System.Drawing.Bitmap(resource.Stream);
                    trayIcon = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                }
            }
            catch
            {
            }

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "AMS电商直播系统",
                Icon = trayIcon ?? System.Drawing.SystemIcons.Application,
                Visible = false
            };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("打开 AMS电商直播系统", null, (_, _) => ShowWindow());
            menu.Items.Add("完全退出程序", null, (_, _) => ForceQuit());
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, _) => ShowWindow();
        }

        private void RestoreWindowPosition()
        {
            var settings = App.SettingsService.Settings;
            // A saved size within 1 unit of any of these three pairs is replaced with 1183×900 and
            // saved at once, so the replacement happens only on the first start that finds it.
            if ((Math.Abs(settings.WindowWidth - 1000) < 1 && Math.Abs(settings.WindowHeight - 700) < 1)
                || (Math.Abs(settings.WindowWidth - 1237) < 1 && Math.Abs(settings.WindowHeight - 810) < 1)
                || (Math.Abs(settings.WindowWidth - 1440) < 1 && Math.Abs(settings.WindowHeight - 900) < 1))
            {
                settings.WindowWidth = 1183;
                settings.WindowHeight = 900;
                App.SettingsService.SaveSettings();
            }

            var workArea = SystemParameters.WorkArea;
            // Taking `Math.Max` with `MinWidth`/`MinHeight` keeps the upper bound at or above the
            // lower bound, which `Math.Clamp` requires or it throws.
            double maxSafeWidth = Math.Max(MinWidth, workArea.Width - 24);
            double maxSafeHeight = Math.Max(MinHeight, workArea.Height - 24);

            // Sizes of 100 or less, such as an unset zero, are ignored and the XAML size is kept.
            if (settings.WindowWidth > 100) Width = Math.Clamp(settings.WindowWidth, MinWidth, maxSafeWidth);
            if (settings.WindowHeight > 100) Height = Math.Clamp(settings.WindowHeight, MinHeight, maxSafeHeight);
            if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
            {
                // Too little room leaves no valid range, so the window is pinned 8 units from the
                // edge; otherwise it is clamped with an 8-unit margin. Example: a 1920-wide work
                // area at Left 0 with Width 1183 allows 8 to 729, so a saved Left of 1000 becomes
                // 729.
                Left = workArea.Width <= Width + 16 ? workArea.Left + 8 : Math.Clamp(settings.WindowLeft, workArea.Left + 8, workArea.Right - Width - 8);
                Top = workArea.Height <= Height + 16 ? workArea.Top + 8 : Math.Clamp(settings.WindowTop, workArea.Top + 8, workArea.Bottom - Height - 8);
            }
            if (settings.WindowMaximized) WindowState = WindowState.Maximized;
        }

        private void SaveWindowPosition()
        {
            var settings = App.SettingsService.Settings;
            // Bounds are recorded only in the Normal state, so a maximized or minimized window
            // does not overwrite the restore size. The maximized flag below is always written.
            if (WindowState == WindowState.Normal)
            {
                settings.WindowWidth = Width;
                settings.WindowHeight = Height;
                settings.WindowLeft = Left;
                settings.WindowTop = Top;
            }
            settings.WindowMaximized = WindowState == WindowState.Maximized;
            App.SettingsService.SaveSettings();
        }

        private void ShowWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            if (_trayIcon != null) _trayIcon.Visible = false;
        }

        public void BringToFront() => ShowWindow();

        /// <summary>
        /// The flag must be set before `Shutdown`, which closes this window and runs
        /// `Window_Closing`; without it, that handler would cancel the close and hide to the tray.
        /// </summary>
        private void ForceQuit()
        {
            _forceQuit = true;
            SaveWindowPosition();
            _trayIcon?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveWindowPosition();
            // Closing goes ahead only on a full quit or when `MinimizeToTray` is explicitly false;
            // otherwise the close is cancelled and the window is hidden.
            if (_forceQuit || App.SettingsService?.Settings.MinimizeToTray == false) return;

            e.Cancel = true;
            Hide();
            ShowTrayIconWithTip();
        }

        protected override void OnClosed(EventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnClosed(e);
        }

        private void ShowTrayIconWithTip()
        {
            if (_trayIcon == null) return;
            _trayIcon.Visible = true;
            // The icon is made visible on every hide, but the balloon tip is shown only on the
            // first hide in this window's lifetime.
            if (_trayTipShown) return;

            _trayTipShown = true;
            _trayIcon.BalloonTipTitle = "DRADEREX 电商直播系统仍在运行";
            _trayIcon.BalloonTipText = "已最小化到系统托盘。双击托盘图标可立即恢复窗口。";
            _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(2500);
        }
    }
}
