using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace QualeRen.Windows.Controls;

/// <summary>
/// A WebView2 on the website whose every navigation and new window is checked by a policy: the
/// subclass says what loads in place and acts on the rest. The API session cookies go with it, as
/// in the lesson view, and Dispose releases the view and its handlers.
/// </summary>
public abstract class PolicyWebView : Grid, IDisposable
{
    protected readonly AppServices _services;
    private readonly WebView2 _web = new();
    private bool _disposed;

    protected PolicyWebView(AppServices services)
    {
        _services = services;
        Children.Add(_web);
    }

    /// <summary>
    /// True when the address loads in the view; for any other address the subclass acts on it.
    /// </summary>
    protected abstract bool LoadsInPlace(Uri? uri);

    /// <summary>
    /// A link the page opened in a new window at the user's request.
    /// </summary>
    protected abstract void OpenNewWindow(Uri uri);

    /// <summary>
    /// Opens the address once the view is ready; a failure, an invalid address included, shows in
    /// the shell.
    /// </summary>
    protected async Task OpenAsync(Func<Uri> location)
    {
        try
        {
            var address = location();
            await _web.EnsureCoreWebView2Async();
            if (_disposed) return;
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            SyncSessionCookies(core);
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.Navigate(address.AbsoluteUri);
        }
        catch (Exception error) when (!_disposed)
        {
            App.CurrentApp.Shell.ShowStatus(error.Message, false);
        }
    }

    private void SyncSessionCookies(CoreWebView2 core)
    {
        try { core.CookieManager.DeleteAllCookies(); } catch { }
        foreach (var source in _services.Api.SessionCookies().Where(cookie => cookie.Name is "axiom_session" or "axiom_device"))
        {
            var cookie = core.CookieManager.CreateCookie(source.Name, source.Value, "qualeren.com", "/");
            cookie.IsSecure = true;
            cookie.IsHttpOnly = source.HttpOnly;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            if (source.Expires > DateTime.UtcNow) cookie.Expires = source.Expires.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalSeconds;
            core.CookieManager.AddOrUpdateCookie(cookie);
        }
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (!LoadsInPlace(Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ? uri : null)) args.Cancel = true;
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) OpenNewWindow(uri);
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
