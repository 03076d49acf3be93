using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using QualeRen.Windows.Helpers;

namespace QualeRen.Windows.Controls;

/// <summary>
/// The website's post reader and writer in a WebView2. Every navigation and new window is checked
/// with NativeDocumentPolicy; only the document itself loads in place, and every other decision
/// becomes the app navigation or browser launch it names.
/// </summary>
public sealed class NativeDocumentView : Grid, IDisposable
{
    private readonly AppServices _services;
    private readonly string _account;
    private readonly string? _readPostId;
    private readonly WebView2 _web = new();
    private bool _disposed;

    public NativeDocumentView(AppServices services, string? postId, bool edit = false, string? kind = null, string? editLanguage = null)
    {
        _services = services;
        // Reading works signed out; writing needs the account.
        _account = services.Auth.CurrentUser?.Id ?? "anonymous";
        _readPostId = edit ? null : postId;
        Children.Add(_web);
        _ = StartAsync(postId, edit, kind, editLanguage);
    }

    private async Task StartAsync(string? postId, bool edit, string? kind, string? editLanguage)
    {
        if (_readPostId is null && _account == "anonymous")
        {
            _services.Navigation.OpenLogin();
            return;
        }
        try
        {
            var location = NativeDocumentPolicy.Location(_account, _services.Settings.Language, _services.Settings.Theme.ToString().ToLowerInvariant(), postId, edit, kind, editLanguage);
            await _web.EnsureCoreWebView2Async();
            if (_disposed) return;
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            SyncSessionCookies(core, _services);
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.Navigate(location.AbsoluteUri);
        }
        catch (Exception error) when (!_disposed)
        {
            App.CurrentApp.Shell.ShowStatus(error.Message, false);
        }
    }

    /// <summary>
    /// The API session cookies go into the view for the website, as the lesson view does, so the
    /// site knows the signed-in account.
    /// </summary>
    internal static void SyncSessionCookies(CoreWebView2 core, AppServices services)
    {
        try { core.CookieManager.DeleteAllCookies(); } catch { }
        foreach (var source in services.Api.SessionCookies().Where(cookie => cookie.Name is "axiom_session" or "axiom_device"))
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
        var decision = Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)
            ? NativeDocumentPolicy.Decide(uri, _account, _services.Auth.CurrentUser?.Id, _readPostId)
            : new DocumentDecision(DocumentAction.Blocked);
        if (decision.Action == DocumentAction.Document) return;
        args.Cancel = true;
        Act(decision);
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri)) Act(NativeDocumentPolicy.ExternalNavigation(uri));
    }

    private void Act(DocumentDecision decision)
    {
        var navigation = _services.Navigation;
        switch (decision.Action)
        {
            case DocumentAction.Close: navigation.GoBack(); break;
            case DocumentAction.Published or DocumentAction.Post: navigation.OpenPost(decision.PostId!); break;
            case DocumentAction.Edit: navigation.OpenCompose(decision.PostId); break;
            case DocumentAction.SignIn: navigation.OpenLogin(); break;
            case DocumentAction.Lesson: navigation.OpenLesson(decision.LessonId!); break;
            case DocumentAction.Profile: navigation.OpenPublicProfile(decision.AccountId!); break;
            case DocumentAction.External: _ = global::Windows.System.Launcher.LaunchUriAsync(decision.External!); break;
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
