/*
 * Starts the WPF application as a single instance: a named mutex decides whether this process
 * runs, and a second launch signals a named wake-up event so the running instance brings its main
 * window forward while the duplicate exits. The first instance installs exception-logging handlers
 * and shows a splash window. It then defers service construction to a background-priority
 * dispatcher call, which builds the shared services, waits out the splash and shows MainWindow.
 * Progress and errors are appended to a startup log under the roaming application data folder.
 */
using BrariNia.Services;
using BrariNia.ViewModels;
using BrariNia.Views;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BrariNia;

public partial class App : Application
{
    /// <summary>
    /// Created already owned in OnStartup and kept in a static field until OnExit disposes it, so
    /// the name stays held while this process runs.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _wakeUpEvent;
    private const string WakeUpEventName = "BrariNia_WakeUp";

    /// <summary>
    /// These are assigned only in RunDeferredStartupAsync, so reading them before that deferred
    /// step completes yields null despite the null-forgiving initializer.
    /// </summary>
    public static AuthService AuthService { get; private set; } = null!;
    public static ApiService ApiService { get; private set; } = null!;
    public static SettingsService SettingsService { get; private set; } = null!;
    public static UpdateService UpdateService { get; private set; } = null!;
    public static AppViewModel AppViewModel { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // No background support: ensure plain-exe runs don't auto-start.
        EnsureNoAutostart();

        LogStartup("App.OnStartup entered.");
        LogStartup($"OS: {Environment.OSVersion.VersionString}; Is64BitOperatingSystem={Environment.Is64BitOperatingSystem}; Is64BitProcess={Environment.Is64BitProcess}");
        LogStartup("Base directory: " + AppDomain.CurrentDomain.BaseDirectory);
        LogStartup("Process path: " + Environment.ProcessPath);

        // ── Single instance detection ──
        _singleInstanceMutex = new Mutex(true, "BrariNia_SingleInstance", out bool isFirstInstance);
        // A false flag means another process already owns the name, so this one signals and shuts
        // down without installing handlers or building services.
        if (!isFirstInstance)
        {
            LogStartup("Another instance detected. Signaling wake-up and exiting.");
            // OpenExisting throws if the first instance has not created the event yet; the empty
            // catch drops that case and the duplicate still exits.
            try
            {
                var wakeUp = EventWaitHandle.OpenExisting(WakeUpEventName);
                wakeUp.Set();
            }
            catch { }
            Shutdown();
            return;
        }

        // Auto-reset means each Set releases one WaitOne. The listener marshals each wake to the
        // UI thread because BringToFront touches the window; until MainWindow is set, the pattern
        // match fails and the signal is dropped.
        _wakeUpEvent = new EventWaitHandle(false, EventResetMode.AutoReset, WakeUpEventName);
        _ = Task.Run(() =>
        {
            // The condition is checked again after each wake; OnExit sets the field to null.
            while (_wakeUpEvent != null)
            {
                _wakeUpEvent.WaitOne();
                Dispatcher.Invoke(() =>
                {
                    if (MainWindow is MainWindow mainWin)
                        mainWin.BringToFront();
                });
            }
        });

        // Captured by the handler to throttle dialogs: every exception is logged and marked
        // handled, but a warning shows at most once per 30 seconds; errors at 0 s, 10 s and 31 s
        // show dialogs at 0 s and 31 s only.
        var lastExceptionDialogAt = DateTime.MinValue;
        DispatcherUnhandledException += (s, ex) =>
        {
            Console.Error.WriteLine($"Unhandled: {ex.Exception}");
            LogStartup("Unhandled: " + ex.Exception);
            ex.Handled = true;

            if ((DateTime.Now - lastExceptionDialogAt).TotalSeconds >= 30)
            {
                lastExceptionDialogAt = DateTime.Now;
                AlertDialog.Show(
                    "Runtime Exception",
                    "The app recovered from an internal exception. It is still running.\n\nLog: " + _startupLogPath,
                    AlertDialog.AlertKind.Warning);
            }
        };
        TaskScheduler.UnobservedTaskException += (s, ex) =>
        {
            Console.Error.WriteLine($"Unobserved task: {ex.Exception}");
            LogStartup("Unobserved task: " + ex.Exception);
            // Marking the exception observed means a faulted task that nobody awaited is only
            // logged.
            ex.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
        {
            Console.Error.WriteLine($"AppDomain unhandled: {ex.ExceptionObject}");
            LogStartup("AppDomain unhandled: " + ex.ExceptionObject);
        };

        // Show splash screen immediately — before service init so the user gets
        // instant visual feedback even if service init takes time.
        StartupSplashWindow? splash = null;
        try
        {
            // Explicit mode keeps the app alive after the splash closes and before MainWindow
            // exists; it switches to OnMainWindowClose once the main window is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            splash = new StartupSplashWindow();
            splash.Show();
        }
        catch (Exception ex)
        {
            LogStartup("StartupSplash failed: " + ex.Message);
            splash?.Close();
        }

        var splashTimer = Stopwatch.StartNew();

        // ── Defer heavy startup work to background dispatcher priority ──
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => _ = RunDeferredStartupAsync(splash, splashTimer)));
    }

    private async Task RunDeferredStartupAsync(StartupSplashWindow? splash, Stopwatch splashTimer)
    {
        // Init services — show error if any step fails
        try
        {
            LogStartup("Frame-2 deferred startup entered.");
            // Settings come first because culture, typography, theme and the other services all
            // read them.
            SettingsService = new SettingsService();
            ApplyLanguageCulture(SettingsService.Settings.Language);
            LanguageSwitchService.ApplyTypography(SettingsService.Settings.Language);
            ThemeService.ApplyTheme(SettingsService.Settings.Theme);
            ApiService = new ApiService(SettingsService);
            AuthService = new AuthService(ApiService, SettingsService);
            UpdateService = new UpdateService(SettingsService, ApiService.Http);

            // Wait for remaining splash time (max 3.55s total)
            if (splash != null)
            {
                // Pads the splash to 3.55 s counted from its creation: if services took 1.2 s it
                // waits another 2.35 s, and if they took over 3.55 s there is no delay.
                var remaining = TimeSpan.FromMilliseconds(3550) - splashTimer.Elapsed;
                if (remaining > TimeSpan.Zero)
                    await Task.Delay(remaining);

                await splash.FadeOutAsync();
                splash.Close();
            }

            // Show MainWindow after splash fade-out completes
            LogStartup("Frame-2 startup: creating AppViewModel.");
            AppViewModel = new AppViewModel(AuthService, SettingsService, ApiService, UpdateService);
            var main = new MainWindow { DataContext = AppViewModel };
            UiLocalizationService.ApplyWindowChrome(main);
            MainWindow = main;
            main.Show();
            main.Activate();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            LogStartup("Frame-2 startup: MainWindow.Show dispatched.");
        }
        catch (Exception ex)
        {
            splash?.Close();
            Console.Error.WriteLine($"Startup failed: {ex}");
            LogStartup("Startup failed: " + ex);
            // Shutdown(1) is required here because shutdown mode is still explicit, and it sets a
            // non-zero exit code.
            AlertDialog.ShowOrphan("Startup Error",
                "Failed to start.\n\nPlease reinstall.\n\nLog: " + _startupLogPath,
                AlertDialog.AlertKind.Error);
            Shutdown(1);
        }
    }

    private static readonly string _startupLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BrariNia",
        "Logs",
        "startup.log");

    // Marks this exe's own entry under HKCU StartupApproved\Run as disabled.
    private static void EnsureNoAutostart()
    {
        try
        {
            // Only a process whose file name is BrariNia.exe (case-insensitive) touches the
            // registry.
            string? procPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(procPath) ||
                !string.Equals(System.IO.Path.GetFileName(procPath), "BrariNia.exe", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\StartupApproved\Run"))
            {
                // With no stored value the default is used; split on semicolons it is one entry,
                // which is not exactly 02 but starts with it, so it is removed and 02 appended,
                // writing 02;.
                var existing = key.GetValue(procPath) as string
                    ?? "02,00,00,DF,64,09,70,63,00,00,00,00";
                var ourEntries = existing.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Any entry that is exactly 02 means the value is already in the wanted state and
                // is left unchanged.
                if (ourEntries.Contains("02", StringComparer.OrdinalIgnoreCase))
                {
                    LogStartup("Startup approval already disabled - skipped.");
                    return;
                }
                var updated = string.Join(";", ourEntries.Where(e => !e.StartsWith("02", StringComparison.OrdinalIgnoreCase)).Append("02")) + ";";
                key.SetValue(procPath, updated, Microsoft.Win32.RegistryValueKind.String);
                LogStartup("HKCU StartupApproved disabled for BrariNia.exe.");
            }
        }
        catch (Exception ex)
        {
            LogStartup("EnsureNoAutostart failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Any language other than ar, compared case-insensitively and including null, maps to en-US;
    /// both the process defaults and the current thread's cultures are set, and errors are
    /// swallowed.
    /// </summary>
    public static void ApplyLanguageCulture(string language)
    {
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(
                string.Equals(language, "ar", StringComparison.OrdinalIgnoreCase) ? "ar" : "en-US");
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // AppViewModel is still null if startup failed before it was created.
            AppViewModel?.Dispose();
        }
        catch (Exception ex)
        {
            LogStartup("OnExit cleanup failed: " + ex);
        }

        try { _wakeUpEvent?.Dispose(); } catch { }
        try { _singleInstanceMutex?.Dispose(); } catch { }
        // Nulling the event field lets the wake-up listener's loop condition fail.
        _wakeUpEvent = null;
        _singleInstanceMutex = null;

        base.OnExit(e);
    }

    /// <summary>
    /// Creates the log folder on each call and appends one line with an ISO 8601 timestamp; I/O
    /// errors are swallowed so logging does not throw into callers.
    /// </summary>
    public static void LogStartup(string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(_startupLogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.AppendAllText(_startupLogPath,
                $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
