using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using QualeRen.Windows.Helpers;

namespace QualeRen.Windows.Controls;

/// <summary>
/// The website's knowledge-tracking surface in a WebView2 for the signed-in account. Every
/// navigation is checked with NativeTrackingPolicy; the export link saves the account's progress
/// file instead of downloading in the view.
/// </summary>
public sealed class NativeTrackingView : Grid, IDisposable
{
    private readonly AppServices _services;
    private readonly string? _account;
    private readonly WebView2 _web = new();
    private bool _disposed;

    public NativeTrackingView(AppServices services, string path)
    {
        _services = services;
        _account = services.Auth.CurrentUser?.Id;
        Children.Add(_web);
        _ = StartAsync(path);
    }

    private async Task StartAsync(string path)
    {
        if (_account is null)
        {
            _services.Navigation.OpenLogin();
            return;
        }
        try
        {
            var location = NativeTrackingPolicy.Location(_account, _services.Settings.Language, _services.Settings.Theme.ToString().ToLowerInvariant(), path);
            await _web.EnsureCoreWebView2Async();
            if (_disposed) return;
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            NativeDocumentView.SyncSessionCookies(core, _services);
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.Navigate(location.AbsoluteUri);
        }
        catch (Exception error) when (!_disposed)
        {
            App.CurrentApp.Shell.ShowStatus(error.Message, false);
        }
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        var decision = Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)
            ? NativeTrackingPolicy.Decide(uri, _account!, _services.Auth.CurrentUser?.Id)
            : new TrackingDecision(TrackingAction.Blocked);
        if (decision.Action == TrackingAction.Tracking) return;
        args.Cancel = true;
        Act(decision);
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) Act(NativeTrackingPolicy.Decide(uri, _account!, _services.Auth.CurrentUser?.Id));
    }

    private void Act(TrackingDecision decision)
    {
        switch (decision.Action)
        {
            case TrackingAction.Close: _services.Navigation.GoBack(); break;
            case TrackingAction.Lesson: _services.Navigation.OpenLesson(decision.ModelId!); break;
            case TrackingAction.Export: _ = ExportAsync(); break;
            case TrackingAction.External: _ = global::Windows.System.Launcher.LaunchUriAsync(decision.External!); break;
        }
    }

    /// <summary>
    /// Saves the account's progress export where the user picks.
    /// </summary>
    private async Task ExportAsync()
    {
        try
        {
            var export = await _services.Account.ExportTrackingProgressAsync(_account!);
            var picker = new global::Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = global::Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = "QualeRen-Tracking-" + DateTime.UtcNow.ToString("yyyy-MM-dd")
            };
            picker.FileTypeChoices.Add("JSON", new List<string> { ".json" });
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.CurrentApp.Shell));
            var file = await picker.PickSaveFileAsync();
            if (file is not null) await global::Windows.Storage.FileIO.WriteTextAsync(file, export.GetRawText());
        }
        catch (Exception error)
        {
            App.CurrentApp.Shell.ShowStatus(error.Message, false);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_web.CoreWebView2 is { } core)
        {
            core.NavigationStarting -= OnNavigationStarting;
            core.NewWindowRequested -= OnNewWindowRequested;
        }
        _web.Close();
        Children.Clear();
    }
}
