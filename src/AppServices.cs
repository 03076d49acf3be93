using QualeRen.Windows.Services;

namespace QualeRen.Windows;

/// <summary>
/// Owns the application-lifetime services shared by all pages.
/// </summary>
public sealed class AppServices
{
    private AppServices(
        SettingsService settings,
        CookieStore cookieStore,
        ApiClient api,
        AuthService auth,
        ForumService forum,
        CatalogService catalog,
        LearningService learning,
        MessagesService messages,
        NavigationService navigation)
    {
        Settings = settings;
        CookieStore = cookieStore;
        Api = api;
        Auth = auth;
        // Account is built from the api and auth passed in, so both factories get one without
        // passing it.
        Account = new AccountService(api, auth);
        Forum = forum;
        Catalog = catalog;
        Learning = learning;
        Messages = messages;
        Navigation = navigation;

        // Keep the per-user data slot in sync with the session. The message
        // center refreshes too, so the sidebar badge reflects the new session.
        Auth.SessionChanged += async (_, _) =>
        {
            try
            {
                // CurrentUser is null when signed out, so this switches to the null-user slot. If
                // it throws, the message step below is skipped for that change.
                await Learning.SwitchUserAsync(Auth.CurrentUser?.Id);
                if (Auth.IsSignedIn)
                {
                    await Messages.RefreshUnreadAsync();
                }
                else
                {
                    Messages.Reset();
                }
            }
            catch
            {
                // A data-slot hiccup must never take the session change down.
            }
        };
    }

    public SettingsService Settings { get; }
    public CookieStore CookieStore { get; }
    public ApiClient Api { get; }
    public AuthService Auth { get; }
    public AccountService Account { get; }
    public ForumService Forum { get; }
    public CatalogService Catalog { get; }
    public LearningService Learning { get; }
    public MessagesService Messages { get; }
    public NavigationService Navigation { get; }

    /// <summary>Reason the app could not start, if it failed.</summary>
    public string? StartupError { get; private set; }

    public static async Task<AppServices> CreateAsync()
    {
        var settings = new SettingsService();
        // Loaded before any service that takes settings is created.
        await settings.LoadAsync();
        var cookieStore = new CookieStore();
        var api = new ApiClient(settings, cookieStore);
        var auth = new AuthService(api, settings);
        var forum = new ForumService(api);
        var catalog = new CatalogService(api, settings);
        var learning = new LearningService(api, auth);
        var messages = new MessagesService(api);
        var navigation = new NavigationService();

        // The constructor subscribes to SessionChanged, so session changes raised from here on
        // update learning and messages.
        var services = new AppServices(settings, cookieStore, api, auth, forum, catalog, learning, messages, navigation);

        // Learning data lives in a per-user slot. Resolve it before anything
        // reads it, so a later user switch is detectable.
        await learning.SwitchUserAsync(null);

        return services;
    }

    /// <summary>
    /// Minimal services for a failed startup: lets the app show its safe-mode
    /// window with the error message instead of dying silently on launch.
    /// </summary>
    public static AppServices CreateForFailure(Exception error)
    {
        // Settings are not loaded here, so the safe-mode window runs on default settings, and the
        // learning slot is never resolved.
        var settings = new SettingsService();
        var cookieStore = new CookieStore();
        var api = new ApiClient(settings, cookieStore);
        var auth = new AuthService(api, settings);
        return new AppServices(
            settings,
            cookieStore,
            api,
            auth,
            new ForumService(api),
            new CatalogService(api, settings),
            new LearningService(api, auth),
            new MessagesService(api),
            new NavigationService())
        {
            StartupError = error.Message,
        };
    }
}
