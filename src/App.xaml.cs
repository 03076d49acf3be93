using System;
using Microsoft.UI.Xaml;
using QualeRen.Windows.Models;

namespace QualeRen.Windows;

public partial class App : Application
{
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    public static new App CurrentApp => (App)Current;

    /// <summary>
    /// Stays null if startup fails; the failure window gets its own services.
    /// </summary>
    public AppServices Services { get; private set; } = null!;

    public MainWindow Shell => _window ?? throw new InvalidOperationException("The main window is not ready.");

    /// <summary>
    /// Saves the language; the sidebar and the settings page are rebuilt in it.
    /// </summary>
    public async void ApplyLanguage(string language)
    {
        await Services.Settings.SetLanguageAsync(language);
        Shell.UpdateChrome();
        Services.Navigation.ShowSettings("general");
    }

    public async void ApplyTheme(AppearancePreference theme)
    {
        await Services.Settings.SetThemeAsync(theme);
        Shell.ApplyTheme(theme);
    }

    /// <summary>
    /// Re-reads the unread count for the sidebar badge; the alert poller follows the setting by
    /// itself.
    /// </summary>
    public void RefreshMessageAwareness() => _ = Services.Auth.RefreshUnreadAsync();

    public Task RefreshProfileDataAsync() => Services.Auth.RefreshAsync(true);

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            Services = await AppServices.CreateAsync();
            _window = new MainWindow(Services);
            _window.Activate();
            // Not awaited, so the window shows before the sign-in refresh finishes, and its errors
            // are not caught here.
            _ = Services.Auth.RefreshAsync(false);
        }
        catch (Exception error)
        {
            _window = new MainWindow(AppServices.CreateForFailure(error));
            _window.Activate();
        }
    }
}
