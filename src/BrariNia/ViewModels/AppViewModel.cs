/*
 * Switches the main window between the login and shell view models whenever the auth session
 * changes. Only one child view model is held at a time: the old one is disposed before a new one
 * is built. Language changes are forwarded to whichever child is current.
 */
using System.Windows;
using BrariNia.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrariNia.ViewModels;

/// <summary>主窗口的内容：未登录时为登录页，登录后为主界面。</summary>
public partial class AppViewModel : ObservableObject, IDisposable
{
    private readonly AuthService _auth;
    private readonly SettingsService _settings;
    private readonly ApiService _api;
    private readonly UpdateService _update;

    [ObservableProperty]
    private object? _currentViewModel;

    public AppViewModel(AuthService auth, SettingsService settings, ApiService api, UpdateService update)
    {
        _auth = auth;
        _settings = settings;
        _api = api;
        _update = update;
        _auth.SessionChanged += OnSessionChanged;
        ShowCurrent();
    }

    /// <summary>
    /// The switch is queued on the UI dispatcher; if no Application is running, nothing happens.
    /// </summary>
    private void OnSessionChanged() => Application.Current?.Dispatcher.BeginInvoke(ShowCurrent);

    private void ShowCurrent()
    {
        // Returns early when the right kind of page is already shown, so a repeated event does not
        // rebuild or reset it.
        if (_auth.IsLoggedIn ? CurrentViewModel is ShellViewModel : CurrentViewModel is LoginViewModel)
            return;
        DisposeCurrent();
        if (!_auth.IsLoggedIn)
        {
            CurrentViewModel = new LoginViewModel(_auth, _api, _settings.Settings.BackendBase, _settings.Settings.LastAdminId);
            return;
        }
        var shell = new ShellViewModel(_auth, _settings, _api, _update);
        CurrentViewModel = shell;
        // Once the shell is created, the update check runs without being awaited.
        _ = shell.CheckForUpdateCommand.ExecuteAsync(null);
    }

    private void DisposeCurrent()
    {
        (CurrentViewModel as LoginViewModel)?.Dispose();
        (CurrentViewModel as ShellViewModel)?.Dispose();
    }

    public void ApplyLanguage(string language)
    {
        (CurrentViewModel as LoginViewModel)?.ApplyLanguage(language);
        (CurrentViewModel as ShellViewModel)?.ApplyLanguage(language);
    }

    public void Dispose()
    {
        // Unsubscribing first stops further session events from building new pages.
        _auth.SessionChanged -= OnSessionChanged;
        DisposeCurrent();
        CurrentViewModel = null;
    }
}
