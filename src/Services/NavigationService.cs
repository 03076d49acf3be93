using Microsoft.UI.Xaml.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Views;

namespace QualeRen.Windows.Services;

/// <summary>
/// Moves the shell's Frame between pages, each with the parameter the page reads in
/// OnNavigatedTo. MainWindow hands over its Frame with Attach.
/// </summary>
public sealed class NavigationService
{
    private Frame? _frame;
    private string? _returnRoute;

    public void Attach(Frame frame) => _frame = frame;

    private void Navigate(Type page, object? parameter = null) => _frame?.Navigate(page, parameter);

    /// <summary>
    /// With nothing to go back to, the forum is the start.
    /// </summary>
    public void GoBack()
    {
        if (_frame?.CanGoBack == true) _frame.GoBack();
        else ShowForum();
    }

    public void ShowForum() => Navigate(typeof(ForumPage));
    public void ShowCatalog() => Navigate(typeof(CatalogPage));
    public void ShowMe() => Navigate(typeof(MePage));

    /// <summary>
    /// Direct messages; a handle opens its conversation. System notices are ShowSystemMessages.
    /// </summary>
    public void ShowMessages(string? handle = null) => Navigate(typeof(DmPage), handle);
    public void ShowSystemMessages() => Navigate(typeof(MessagesPage));
    public void ShowFriends() => Navigate(typeof(FriendsPage));
    public void ShowSettings(string? category = null) => Navigate(typeof(SettingsPage), category);
    public void OpenLesson(string modelId) => Navigate(typeof(LessonPage), modelId);
    public void OpenPost(string postId) => Navigate(typeof(PostDetailPage), postId);
    public void OpenCompose(string? editPostId = null, string? kind = null, string? editLanguage = null)
        => Navigate(typeof(ComposePage), new ComposeNavigationArgs(editPostId, kind, editLanguage));
    public void OpenPublicProfile(string handle, AuthorDto? authorHint = null, FriendCardDto? friendHint = null)
        => Navigate(typeof(PublicProfilePage), new PublicProfileNavigationArgs(handle, authorHint, friendHint));
    public void OpenProfile() => Navigate(typeof(ProfilePage));
    public void OpenVerification() => Navigate(typeof(VerificationPage));
    public void OpenManagement() => Navigate(typeof(ManagementPage));
    public void OpenTracking(string path = "") => Navigate(typeof(TrackingPage), path);

    /// <summary>
    /// Policy pages live on the website and open in the browser.
    /// </summary>
    public void OpenPolicy(string path)
        => _ = global::Windows.System.Launcher.LaunchUriAsync(UriPolicy.SiteUri(path, App.CurrentApp.Services.Settings.Language));

    /// <summary>
    /// After sign-in the user returns to where sign-in was opened from.
    /// </summary>
    public void OpenLogin(bool signUp = false)
    {
        _returnRoute = null;
        Navigate(typeof(LoginPage), signUp ? "signup" : null);
    }

    public void ReturnAfterLogin()
    {
        var route = _returnRoute;
        _returnRoute = null;
        if (route is null) GoBack();
        else OpenRoute(route);
    }

    /// <summary>
    /// Opens an app route: /forum, /catalog, /me, /messages, /friends, /settings[/category],
    /// /login or /signup. A login route may name where to go afterwards, as in
    /// "/login?return=/settings".
    /// </summary>
    public void OpenRoute(string route)
    {
        var (path, returnRoute) = ParseRoute(route);
        switch (path)
        {
            case "/catalog": ShowCatalog(); break;
            case "/me": ShowMe(); break;
            case "/messages": ShowSystemMessages(); break;
            case "/friends": ShowFriends(); break;
            case "/settings": ShowSettings(); break;
            case var settings when settings.StartsWith("/settings/", StringComparison.Ordinal): ShowSettings(settings["/settings/".Length..]); break;
            case "/login" or "/signup":
                OpenLogin(path == "/signup");
                _returnRoute = returnRoute;
                break;
            default: ShowForum(); break;
        }
    }

    /// <summary>
    /// Splits a route into its lower-case path, without a trailing slash, and its "return" target.
    /// Only an app path (one leading slash) is taken as a return target.
    /// </summary>
    public static (string Path, string? Return) ParseRoute(string route)
    {
        var query = route.IndexOf('?');
        var path = (query < 0 ? route : route[..query]).TrimEnd('/').ToLowerInvariant();
        string? returnRoute = null;
        if (query >= 0)
        {
            foreach (var pair in route[(query + 1)..].Split('&'))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length == 2 && parts[0] == "return") returnRoute = Uri.UnescapeDataString(parts[1]);
            }
        }
        if (returnRoute is not null && (!returnRoute.StartsWith('/') || returnRoute.StartsWith("//", StringComparison.Ordinal))) returnRoute = null;
        return (path.Length == 0 ? "/" : path, returnRoute);
    }
}
