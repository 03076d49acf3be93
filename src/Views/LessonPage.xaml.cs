/*
 * Hosts one lesson in a WebView2 control, either from a bundled offline copy served through
 * request interception or from the live site with the app's session cookies copied in.
 * OnNavigatedTo validates the lesson id and calls PrepareAsync, which looks the lesson up in the
 * catalog and picks online or offline mode. It then hands off to LoadWebViewAsync, which replaces
 * the control, configures it through EnsureWebViewAsync and navigates. The shared _load token
 * source is replaced on each prepare, so callbacks from an older load see cancellation and leave
 * the UI alone. Navigation handlers keep the view on allowed lesson URLs, send tracking links to
 * the native tracker and pass other user-initiated links to the system launcher, while the message
 * overlay offers sign-in, retry or back.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using System.Linq;
using System.Net;
using System.Text;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace QualeRen.Windows.Views;

public sealed partial class LessonPage : Page
{
    /// <summary>
    /// Service hub taken from the running app; every catalog, auth, learning, settings and
    /// navigation call goes through it.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Id of the lesson on screen; null until a valid id arrives, and updated when the view moves
    /// to another lesson so the toggles, reload and tracking button follow it.
    /// </summary>
    private string? _modelId;
    private string _lessonTitle = "";
    /// <summary>
    /// Cancelled and replaced by each PrepareAsync; handlers test it so work from a superseded load
    /// or an unloaded page does nothing.
    /// </summary>
    private CancellationTokenSource _load = new();
    /// <summary>
    /// Mode the current control was built in; reload passes it back to keep the mode, and the mode
    /// button flips it.
    /// </summary>
    private bool _offlineMode;
    /// <summary>
    /// Set per lesson from the catalog; the mode button does nothing unless a bundled copy exists.
    /// </summary>
    private bool _bundledAvailable;
    /// <summary>
    /// Action for the overlay button, stored by ShowMessage and read by OnMessageActionClick.
    /// </summary>
    private MessageActionKind _messageAction;
    /// <summary>
    /// Localized strings fixed to the language setting at construction, exposed through DataContext
    /// for XAML bindings.
    /// </summary>
    public UiText L { get; }
    public LessonPage()
    {
        InitializeComponent();
        _services = App.CurrentApp.Services;
        L = new UiText(_services.Settings.Language);
        DataContext = this;
        ToolTipService.SetToolTip(ReloadButton, L.Reload);
        ToolTipService.SetToolTip(BrowserButton, L.OpenInBrowser);
        ToolTipService.SetToolTip(BookmarkToggleButton, L.SaveCourse);
        ToolTipService.SetToolTip(CompletedToggleButton, L.MarkCompleted);
        // Unloading cancels the pending load first, so async steps still in flight stop, then
        // detaches the control's handlers and clears its cookies.
        Unloaded += (_, _) =>
        {
            _load.Cancel();
            CloseWebView();
        };
    }

    /// <summary>
    /// async void because it is a framework override; most failures inside PrepareAsync are caught
    /// and shown on the overlay.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Rejects a missing or non-string parameter, or an id UriPolicy does not accept, before
        // any service call is made.
        if (e.Parameter is not string id || !UriPolicy.IsLessonId(id))
        {
            ShowMessage("QualeRen", "This lesson id is not valid.", L.Back, MessageActionKind.Back);
            return;
        }
        _modelId = id;
        // Bookmark and completion toggles are hidden for the chemistry lab.
        var isChemLab = id == "lab_chemistry";
        BookmarkToggleButton.Visibility = isChemLab ? Visibility.Collapsed : Visibility.Visible;
        CompletedToggleButton.Visibility = isChemLab ? Visibility.Collapsed : Visibility.Visible;
        // The tracking test button needs both a non-lab lesson and tracking enabled on the auth
        // service.
        TrackingTestButton.Visibility =
            !isChemLab && _services.Auth.TrackingEnabled
                ? Visibility.Visible
                : Visibility.Collapsed;
        UpdateLearningToggles();
        await PrepareAsync(id);
    }

    /// <summary>
    /// Paints both toggles from the stored learning record; a missing record counts as neither
    /// bookmarked nor completed. Does nothing for the lab, whose toggles are hidden.
    /// </summary>
    private void UpdateLearningToggles()
    {
        if (_modelId is null || _modelId == "lab_chemistry")
        {
            return;
        }
        var record = _services.Learning.Find(_modelId);
        var bookmarked = record?.Bookmarked == true;
        var completed = record?.Completed == true;
        // Glyph and brushes follow only the two flags, so calling this again after a change always
        // reflects the store.
        BookmarkGlyph.Glyph = bookmarked ? "\uE735" : "\uE734";
        BookmarkToggleButton.Foreground = Helpers.Brushes.Resource(bookmarked ? "GoldDeepBrush" : "MutedBrush");
        BookmarkToggleButton.Background = Helpers.Brushes.Resource(bookmarked ? "GoldSoftBrush" : "TrayBrush");
        CompletedToggleButton.Foreground = Helpers.Brushes.Resource(completed ? "SuccessBrush" : "MutedBrush");
        CompletedToggleButton.Background = Helpers.Brushes.Resource(completed ? "SuccessSoftBrush" : "TrayBrush");
    }

    /// <summary>
    /// offline is a request, not a result: null or true prefer the bundle when one exists, false
    /// forces online. Example: for a lesson with a bundle, null gives useOffline true; false gives
    /// the online page.
    /// </summary>
    private async Task PrepareAsync(string id, bool? offline = null)
    {
        // Cancelling before disposing lets the previous load see cancellation; the new token is
        // captured locally so later checks refer to this call's load only.
        _load.Cancel();
        _load.Dispose();
        _load = new CancellationTokenSource();
        var token = _load.Token;
        HideMessage();
        LoadingRing.IsActive = true;
        LoadingRing.Visibility = Visibility.Visible;
        var locale = _services.Settings.Language;
        // The lab has no catalog lookup here, so it always loads online with the mode switch
        // disabled.
        if (id == "lab_chemistry")
        {
            _lessonTitle = L.ChemLabTitle;
            LessonTitle.Text = _lessonTitle;
            _bundledAvailable = false;
            ModePillButton.Content = L.OnlinePill;
            ModePillButton.IsEnabled = false;
            // Online loads need auth initialized before cookies are copied; a failure becomes the
            // generic lesson error unless a newer load has taken over.
            try { await _services.Auth.EnsureInitializedAsync(); }
            catch
            {
                if (!token.IsCancellationRequested) ShowError(L.LessonError);
                return;
            }
            if (token.IsCancellationRequested) return;
            await LoadWebViewAsync(id, locale, false, token);
            return;
        }

        CatalogModelDto? lesson;
        try
        {
            // The whole model list is fetched and searched by exact id; no match reports not found
            // instead of loading.
            var models = await _services.Catalog.GetModelsAsync(cancellationToken: token);
            token.ThrowIfCancellationRequested();
            lesson = models.FirstOrDefault(candidate => candidate.Id == id);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (ApiException exception)
        {
            // Errors after cancellation are dropped silently, since a newer load now owns the
            // overlay.
            if (!token.IsCancellationRequested) ShowError(exception.Message);
            return;
        }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested) ShowError(exception.Message);
            return;
        }
        if (lesson is null)
        {
            ShowError(L.T("This lesson could not be found.", "找不到这节课程。", "No se encontró esta lección."));
            return;
        }
        _lessonTitle = CatalogService.Title(lesson, locale);
        LessonTitle.Text = _lessonTitle;
        _bundledAvailable = _services.Catalog.HasBundledLesson(lesson);
        var useOffline = offline != false && _bundledAvailable;
        ModePillButton.Content = useOffline ? L.OfflinePill : L.OnlinePill;
        // The pill is disabled without a bundle, as online is then the only mode; its tooltip
        // names the mode a click would switch to.
        ModePillButton.IsEnabled = _bundledAvailable;
        ToolTipService.SetToolTip(ModePillButton, _bundledAvailable
            ? (useOffline
                ? L.T("Switch to online version", "切换到在线版本", "Cambiar a versión en línea")
                : L.T("Switch to offline bundle", "切换到离线版本", "Cambiar a versión sin conexión"))
            : L.OnlinePill);
        // A planned status or a planned access value stops the load with a back action rather than
        // showing an unfinished lesson.
        if ((lesson.Status == "planned") || (lesson.Access == "planned"))
        {
            ShowMessage(
                _lessonTitle,
                L.T("This lesson is still being made.", "这节课程还在制作中。", "Esta lección aún está en preparación."),
                L.Back,
                MessageActionKind.Back);
            return;
        }
        // Offline loads skip auth, since the bundle is served locally without session cookies.
        if (!useOffline)
        {
            try { await _services.Auth.EnsureInitializedAsync(); }
            catch
            {
                if (!token.IsCancellationRequested) ShowError(L.LessonError);
                return;
            }
            if (token.IsCancellationRequested) return;
        }
        await LoadWebViewAsync(id, locale, useOffline, token);
    }

    /// <summary>
    /// Each load builds a new WebView2, because a control's core can be initialized only once and
    /// offline mode uses a different environment from online.
    /// </summary>
    private async Task LoadWebViewAsync(string id, string locale, bool offline, CancellationToken token)
    {
        try
        {
            // The old control's handlers and cookies are cleared before it is detached.
            CloseWebView();
            _offlineMode = offline;
            var previous = LessonWebView;
            LessonWebView = new WebView2();
            var index = LessonHost.Children.IndexOf(previous);
            if (index >= 0) LessonHost.Children.RemoveAt(index);
            // Inserted as the first child, so any later children of the host draw above it.
            LessonHost.Children.Insert(0, LessonWebView);
            await EnsureWebViewAsync(offline, token);
            token.ThrowIfCancellationRequested();
            // Guards against initialization ending without a core object; the error overlay then
            // offers retry.
            if (LessonWebView.CoreWebView2 is null)
            {
                ShowError(L.LessonError);
                return;
            }
            if (!offline)
            {
                // Only online pages receive session cookies.
                await SyncSessionCookiesAsync(LessonWebView.CoreWebView2);
            }
            token.ThrowIfCancellationRequested();
            LoadingRing.IsActive = true;
            LoadingRing.Visibility = Visibility.Visible;
            // Lesson display settings are serialized together with the app theme into the lesson
            // URL, so the page opens matching the app.
            var appTheme = _services.Settings.Lesson.Serialize(_services.Settings.Theme);
            var current = offline
                ? _services.Catalog.Offline.LessonUri(id, locale, appTheme)
                : UriPolicy.LessonUri(id, locale, appTheme);
            LessonWebView.CoreWebView2.Navigate(current.ToString());
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!token.IsCancellationRequested) ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Offline mode gets its own user data folder and an InPrivate profile, so bundled lessons
    /// share no cookies or storage with the default environment used online.
    /// </summary>
    private async Task EnsureWebViewAsync(bool offline, CancellationToken token)
    {
        var target = LessonWebView;
        if (offline)
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QualeRen", "WebView2Offline");
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, directory, null);
            token.ThrowIfCancellationRequested();
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "PublicLessons";
            options.IsInPrivateModeEnabled = true;
            await target.EnsureCoreWebView2Async(environment, options);
        }
        else
        {
            await target.EnsureCoreWebView2Async();
        }
        token.ThrowIfCancellationRequested();
        if (LessonWebView.CoreWebView2 is null)
        {
            throw new InvalidOperationException("WebView2 could not be initialized.");
        }
        var core = target.CoreWebView2;
        var settings = core.Settings;
        // Browser features a lesson does not use are switched off: dev tools, context menus,
        // status bar, accelerator keys, autofill, password saving, web messages and host objects.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsWebMessageEnabled = false;
        settings.AreHostObjectsAllowed = false;
        // The suffix on the default user agent marks requests as coming from the desktop app.
        settings.UserAgent = settings.UserAgent + " QualeRenDesktop/0.5.0 (Windows native)";
        if (!offline)
        {
            // The script runs in every new document but acts only in the top frame on the site's
            // origin and on a lesson or chemistry lab path, not subject index pages. It adds one
            // style element, guarded by its id against duplicates, hiding the site's own
            // navigation chrome and tracker call-to-action, and waits for DOMContentLoaded when no
            // document element exists yet.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                """
                (() => {
                  const allowed = () => window.top === window && location.origin === 'https://qualeren.com' && (
                    (/^\/(?:(?:zh|es)\/)?vis\/[a-zA-Z0-9_-]+\/?$/.test(location.pathname) && !/^\/(?:(?:zh|es)\/)?vis\/(?:math|physics|chemistry|biology|informatics)\/?$/.test(location.pathname))
                    || /^\/(?:(?:zh|es)\/)?lab\/chemistry\/?$/.test(location.pathname)
                  );
                  if (!allowed()) return;
                  const mount = () => {
                    if (!allowed() || document.getElementById('qualeren-native-lesson-style')) return;
                    const style = document.createElement('style');
                    style.id = 'qualeren-native-lesson-style';
                    style.textContent = "/* Native navigation surrounds the shared lesson. This only removes duplicate app chrome. */\nhtml[data-client] { scroll-padding-top: 16px !important; }\n.client-frame { --client-rail: 0px !important; padding-bottom: 0 !important; }\n.client-sidebar,\n.client-topbar,\n.client-update,\n.client-offline,\n.client-reader-tools { display: none !important; }\n.client-workspace { margin-left: 0 !important; padding-bottom: 0 !important; }\n.client-page { padding-bottom: 0 !important; }\n/* The native lesson button opens the account-bound tracker with file and dialog support. */\n.iklats-cta { display: none !important; }\n";
                    (document.head || document.documentElement).appendChild(style);
                  };
                  if (document.documentElement) mount();
                  else document.addEventListener('DOMContentLoaded', mount, {once: true});
                })();
                """);
        }
        // Offline requests of every context and source are intercepted so the bundle answers them;
        // frame navigations are checked separately.
        if (offline)
        {
            core.WebResourceRequested += OnOfflineResourceRequested;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.FrameNavigationStarting += OnOfflineFrameNavigation;
        }
        // Attached in both modes; CloseWebView detaches this same set.
        core.NewWindowRequested += OnNewWindowRequested;
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.PermissionRequested += OnPermissionRequested;
        core.DownloadStarting += OnDownloadStarting;
        core.ProcessFailed += OnProcessFailed;
    }

    /// <summary>
    /// Detaching handlers before Close means a discarded control's events no longer reach this
    /// page; removing a handler never attached has no effect, and cookie deletion errors are
    /// ignored.
    /// </summary>
    private void CloseWebView()
    {
        if (LessonWebView.CoreWebView2 is { } core)
        {
            core.WebResourceRequested -= OnOfflineResourceRequested;
            core.FrameNavigationStarting -= OnOfflineFrameNavigation;
            core.NewWindowRequested -= OnNewWindowRequested;
            core.NavigationStarting -= OnNavigationStarting;
            core.NavigationCompleted -= OnNavigationCompleted;
            core.PermissionRequested -= OnPermissionRequested;
            core.DownloadStarting -= OnDownloadStarting;
            core.ProcessFailed -= OnProcessFailed;
            try { core.CookieManager.DeleteAllCookies(); } catch { }
        }
        LessonWebView.Close();
    }

    /// <summary>
    /// The deferral holds the request open while the bundle is read asynchronously; finally
    /// completes it on every path.
    /// </summary>
    private async void OnOfflineResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            // Uses the current _load token, so reads belonging to a replaced load are cancelled
            // and fall to the 500 response.
            var resource = await _services.Catalog.Offline.ReadAsync(args.Request.Uri, args.Request.Method, _load.Token);
            // A resource the library refuses becomes 403 with a short plain-text body; a found one
            // is 200 with its own type. Content-Length counts bytes, not characters.
            var bytes = resource?.Bytes ?? Encoding.UTF8.GetBytes("Offline resource unavailable.");
            var status = resource is null ? 403 : 200;
            var type = resource?.Type ?? "text/plain; charset=utf-8";
            var headers =
                $"Content-Type: {type}\r\nContent-Length: {bytes.Length}\r\n" +
                "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
                "Content-Security-Policy: default-src 'none'; script-src 'self' 'unsafe-inline' 'unsafe-eval' blob:; style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; font-src 'self' data:; media-src 'self' data: blob:; connect-src 'self' blob:; worker-src 'self' blob:; frame-src 'self' blob:; form-action 'none'; base-uri 'none'; object-src 'none'";
            args.Response = sender.Environment.CreateWebResourceResponse(
                new MemoryStream(bytes, writable: false).AsRandomAccessStream(),
                status, status == 200 ? "OK" : "Forbidden", headers);
        }
        catch
        {
            // If building the normal response throws, a bodyless 500 is tried; if that also throws
            // the request gets no response.
            try { args.Response = sender.Environment.CreateWebResourceResponse(null, 500, "Offline resource unavailable", "Cache-Control: no-store"); }
            catch { }
        }
        finally
        {
            try { deferral.Complete(); } catch { }
        }
    }

    /// <summary>
    /// about:blank and blob URLs on the offline host pass; any other frame navigation is cancelled
    /// unless the offline library maps it to a GET path.
    /// </summary>
    private void OnOfflineFrameNavigation(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (args.Uri == "about:blank" || args.Uri.StartsWith("blob:https://offline.qualeren.invalid/", StringComparison.Ordinal))
        {
            return;
        }
        // Keep offline lessons self-contained.
        if (OfflineLibrary.RequestPath(args.Uri, "GET") is null)
        {
            args.Cancel = true;
        }
    }

    /// <summary>
    /// Replaces every cookie in the control with only the two session cookies from the API client,
    /// scoped to the site's domain and root path.
    /// </summary>
    private async Task SyncSessionCookiesAsync(CoreWebView2 core)
    {
        await Task.CompletedTask;
        try { core.CookieManager.DeleteAllCookies(); } catch { }
        foreach (var source in _services.Api.SessionCookies())
        {
            if (source.Name is not ("axiom_session" or "axiom_device"))
            {
                continue;
            }

            var cookie = core.CookieManager.CreateCookie(
                source.Name, source.Value, "qualeren.com", "/");
            // Secure and Lax are always set; HttpOnly is copied from the source, and a failure
            // setting it is ignored.
            cookie.IsSecure = true;
            try { cookie.IsHttpOnly = source.HttpOnly; } catch { }
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            // Expiry becomes Unix seconds only when still in the future; otherwise the cookie
            // stays a session cookie. Example: an expiry one hour after the Unix epoch gives 3600.
            if (source.Expires > DateTime.UtcNow)
            {
                cookie.Expires = source.Expires.ToUniversalTime()
                    .Subtract(DateTime.UnixEpoch).TotalSeconds;
            }
            core.CookieManager.AddOrUpdateCookie(cookie);
        }
    }

    /// <summary>
    /// Checks run in order: about:blank, unparsable URLs, tracking links, then mode rules. Tracking
    /// comes before the offline test, so tracking URLs open the native tracker in either mode.
    /// </summary>
    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        if (args.Uri == "about:blank")
        {
            return;
        }
        if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri))
        {
            args.Cancel = true;
            return;
        }
        if (TryOpenTracking(uri))
        {
            args.Cancel = true;
            return;
        }
        if (_offlineMode)
        {
            // An allowed offline lesson navigation sets the id to the last path segment, so a path
            // /x/y gives y.
            if (_services.Catalog.Offline.IsLessonNavigation(args.Uri))
            {
                _modelId = uri.AbsolutePath.Split('/').Last();
                UpdateLearningToggles();
            }
            else
            {
                args.Cancel = true;
                // A blocked offline link leaves the app only when user initiated, off the offline
                // host, and either passing the external check or a mailto link.
                if (args.IsUserInitiated && uri.Host != "offline.qualeren.invalid" &&
                    (UriPolicy.IsSafeExternal(uri) || uri.Scheme == "mailto"))
                {
                    _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
                }
            }
            return;
        }
        // Login redirects are cancelled and replaced by the sign-in overlay, whose action opens
        // the native login.
        if (UriPolicy.IsLoginPath(uri))
        {
            args.Cancel = true;
            ShowMessage(
                L.LessonSignIn,
                L.T(
                    "Sign in to continue to this lesson.",
                    "登录后继续浏览这节课程。",
                    "Inicia sesión para continuar con esta lección."),
                L.SignIn,
                MessageActionKind.SignIn);
        }
        else if (UriPolicy.IsAllowedLessonNavigation(uri))
        {
            // Moving to another allowed lesson keeps the page but retargets the toggles when an id
            // can be extracted.
            var nextLesson = UriPolicy.ExtractLessonId(uri);
            if (nextLesson is not null)
            {
                _modelId = nextLesson;
                UpdateLearningToggles();
            }
        }
        else
        {
            // Everything else is cancelled; user-initiated safe external or mailto links go to the
            // system handler.
            args.Cancel = true;
            if (args.IsUserInitiated && (UriPolicy.IsSafeExternal(uri) || uri.Scheme == "mailto"))
            {
                _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
            }
        }
    }

    /// <summary>
    /// Ignores completions from a cancelled load or a core other than the current control's. The
    /// ring is hidden either way; a failed navigation or HTTP status of 400 or more shows the retry
    /// overlay.
    /// </summary>
    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        if (_load.IsCancellationRequested || sender != LessonWebView.CoreWebView2) return;
        LoadingRing.IsActive = false;
        LoadingRing.Visibility = Visibility.Collapsed;
        if (!args.IsSuccess || args.HttpStatusCode >= 400)
        {
            ShowError(L.LessonError);
        }
    }

    /// <summary>
    /// Toggles from the store's value rather than the button's look, then repaints; a missing
    /// record counts as unbookmarked, so the first click bookmarks.
    /// </summary>
    private async void OnBookmarkToggleClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is null || _modelId == "lab_chemistry") return;
        var currentlyBookmarked = _services.Learning.Find(_modelId)?.Bookmarked == true;
        await _services.Learning.SetBookmarkedAsync(_modelId, !currentlyBookmarked);
        UpdateLearningToggles();
    }

    private async void OnCompletedToggleClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is null || _modelId == "lab_chemistry") return;
        var currentlyCompleted = _services.Learning.Find(_modelId)?.Completed == true;
        await _services.Learning.SetCompletedAsync(_modelId, !currentlyCompleted);
        UpdateLearningToggles();
    }

    private void OnTrackingTestClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is null || _modelId == "lab_chemistry") return;
        _services.Navigation.OpenTracking("/lesson/" + _modelId);
    }

    /// <summary>
    /// Returns true only after opening the tracker, and needs tracking enabled plus a signed-in
    /// user id. A Tracking decision replaces WebsitePath's result with the locale-stripped path
    /// after its first 16 characters; a null tail means the link is not handled here.
    /// </summary>
    private bool TryOpenTracking(Uri uri)
    {
        if (!_services.Auth.TrackingEnabled || _services.Auth.CurrentUser?.Id is not { } uid)
        {
            return false;
        }
        string? tail = NativeTrackingPolicy.WebsitePath(uri);
        var decision = NativeTrackingPolicy.Decide(uri, uid, uid);
        if (decision.Action == TrackingAction.Tracking)
        {
            var localized = NativeTrackingPolicy.StripLocalePrefix(uri.AbsolutePath);
            tail = localized[16..];
        }
        if (tail is null)
        {
            return false;
        }
        _services.Navigation.OpenTracking(tail);
        return true;
    }

    // Pages still open new windows (target="_blank" web links, the site's
    // own external popups, etc.). Route recognised in-app tracking URLs
    // into the native tracker, otherwise hand to the default browser.
    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled stops WebView2 from opening its own window, whatever the
        // URL.
        args.Handled = true;
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var newWindowUri) && TryOpenTracking(newWindowUri))
        {
            return;
        }
        if (args.IsUserInitiated && Uri.TryCreate(args.Uri, UriKind.Absolute, out var external)
            && external.Host != "offline.qualeren.invalid"
            && (UriPolicy.IsSafeExternal(external) || external.Scheme == "mailto"))
        {
            _ = global::Windows.System.Launcher.LaunchUriAsync(external);
        }
    }

    // Lessons are granted no browser permissions.
    private void OnPermissionRequested(
        CoreWebView2 sender,
        CoreWebView2PermissionRequestedEventArgs args)
    {
        args.State = CoreWebView2PermissionState.Deny;
    }

    // Lesson pages should never trigger a native download (file save)
    // from inside the lesson view -- cancel any that happen to start.
    private void OnDownloadStarting(
        CoreWebView2 sender,
        CoreWebView2DownloadStartingEventArgs args)
    {
        args.Cancel = true;
    }

    /// <summary>
    /// The error is raised through the dispatcher and only if the failed core still belongs to the
    /// current, uncancelled load.
    /// </summary>
    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs args)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_load.IsCancellationRequested && sender == LessonWebView.CoreWebView2)
            {
                ShowError(L.LessonError);
            }
        });
    }

    /// <summary>
    /// Passing _offlineMode keeps the mode: false forces online, true prefers the bundle.
    /// </summary>
    private async void OnReloadClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is not null) await PrepareAsync(_modelId, _offlineMode);
    }

    /// <summary>
    /// Flips the mode and reloads; a no-op without a bundle.
    /// </summary>
    private async void OnModeClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is null || !_bundledAvailable) return;
        await PrepareAsync(_modelId, !_offlineMode);
    }

    /// <summary>
    /// The browser link omits the theme argument.
    /// </summary>
    private async void OnOpenBrowserClick(object sender, RoutedEventArgs e)
    {
        if (_modelId is not null)
        {
            await global::Windows.System.Launcher.LaunchUriAsync(
                UriPolicy.LessonUri(_modelId, _services.Settings.Language, null));
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => _services.Navigation.GoBack();

    private void OnMessageActionClick(object sender, RoutedEventArgs e)
    {
        switch (_messageAction)
        {
            case MessageActionKind.SignIn: _services.Navigation.OpenLogin(false); break;
            // Retry starts a fresh load without awaiting it.
            case MessageActionKind.Retry: if (_modelId is not null) _ = PrepareAsync(_modelId, _offlineMode); break;
            case MessageActionKind.Back: _services.Navigation.GoBack(); break;
        }
    }

    /// <summary>
    /// Hides the loading ring and shows the overlay; the None kind hides the action button.
    /// </summary>
    private void ShowMessage(string title, string body, string action, MessageActionKind kind)
    {
        LoadingRing.IsActive = false;
        LoadingRing.Visibility = Visibility.Collapsed;
        MessageTitle.Text = title;
        MessageBody.Text = body;
        MessageAction.Content = action;
        MessageAction.Visibility = kind == MessageActionKind.None ? Visibility.Collapsed : Visibility.Visible;
        _messageAction = kind;
        MessageOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A blank message falls back to the generic lesson error text.
    /// </summary>
    private void ShowError(string message)
    {
        ShowMessage(L.LessonError, string.IsNullOrWhiteSpace(message) ? L.LessonError : message,
                    L.Retry, MessageActionKind.Retry);
    }

    private void HideMessage() => MessageOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Actions the overlay button can trigger; None shows the message with no button.
    /// </summary>
    private enum MessageActionKind
    {
        None,
        SignIn,
        Retry,
        Back
    }
}
