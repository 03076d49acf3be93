using System;
using Microsoft.UI.Xaml;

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
