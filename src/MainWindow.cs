/*
 * Builds the app window. With a start-up error it shows only the error text. Otherwise a
 * NavigationView sidebar wraps a grid with a status InfoBar above the Frame that pages open in.
 * Sidebar items carry their route in Tag and are opened through Services.Navigation, which is
 * attached to the Frame before the forum is shown. UpdateChrome rebuilds the items whenever the
 * session or unread count changes, and ApplyTheme sets the requested theme on the window content
 * and repaints the shared palette.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;

namespace QualeRen.Windows;

/// <summary>
/// The shell: a sidebar of the top-level pages around the Frame they open in. When start-up
/// failed it shows the error instead (safe mode).
/// </summary>
public sealed class MainWindow : Window
{
    private readonly NavigationView _sidebar = new() { IsSettingsVisible = false, IsBackButtonVisible = NavigationViewBackButtonVisible.Auto };
    private readonly Frame _frame = new();
    private readonly InfoBar _status = new() { IsOpen = false };

    public MainWindow(AppServices services)
    {
        Services = services;
        Title = "QualeRen";
        Notifications = new NativeNotifications(this);
        // Notifications exists even in safe mode and is disposed when the window closes.
        Closed += (_, _) => Notifications.Dispose();
        if (services.StartupError is { } error)
        {
            Content = new StackPanel
            {
                Padding = new Thickness(36),
                Spacing = 12,
                Children =
                {
                    NativeForms.Text(UiText.Pick(services.Settings.Language, "QualeRen could not start", "QualeRen 无法启动", "QualeRen no pudo iniciarse"), "TitleTextBlockStyle"),
                    NativeForms.Text(error, "BodyTextBlockStyle")
                }
            };
            // Returning here leaves the navigation service attached to no Frame and leaves no
            // sidebar to update.
            return;
        }
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.Children.Add(_status);
        Grid.SetRow(_frame, 1);
        layout.Children.Add(_frame);
        _sidebar.Content = layout;
        _sidebar.ItemInvoked += (_, args) => { if (args.InvokedItemContainer?.Tag is string route) Services.Navigation.OpenRoute(route); };
        _sidebar.BackRequested += (_, _) => Services.Navigation.GoBack();
        // The back button's enabled state follows the Frame after every navigation.
        _frame.Navigated += (_, _) => _sidebar.IsBackEnabled = _frame.CanGoBack;
        Content = _sidebar;
        // With the System theme, an OS theme change reaches this handler and repaints the palette
        // to match.
        _sidebar.ActualThemeChanged += (sender, _) => Brushes.ApplyPalette(sender.ActualTheme == ElementTheme.Dark);
        // Content must already be the sidebar here, because ApplyTheme only themes Content when it
        // is a FrameworkElement.
        ApplyTheme(services.Settings.Theme);
        services.Navigation.Attach(_frame);
        // Session and unread events are queued onto the window's dispatcher before UpdateChrome
        // touches the sidebar.
        services.Auth.SessionChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateChrome);
        services.Auth.UnreadChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateChrome);
        UpdateChrome();
        services.Navigation.ShowForum();
    }

    public AppServices Services { get; }
    public NativeNotifications Notifications { get; }

    /// <summary>
    /// Rebuilds the sidebar for the session and language: sign-in appears only when signed out,
    /// and Messages carries the unread count.
    /// </summary>
    public void UpdateChrome()
    {
        var text = new UiText(Services.Settings.Language);
        // Both lists are cleared first, so repeated calls replace the items instead of adding
        // copies.
        _sidebar.MenuItems.Clear();
        _sidebar.FooterMenuItems.Clear();
        _sidebar.MenuItems.Add(Item(text.NavForum, Symbol.Comment, "/forum"));
        _sidebar.MenuItems.Add(Item(text.NavVisualizations, Symbol.Library, "/catalog"));
        _sidebar.MenuItems.Add(Item(text.NavMe, Symbol.Contact, "/me"));
        var messages = Item(text.NavMessages, Symbol.Mail, "/messages");
        // A count of zero adds no badge.
        if (Services.Auth.Unread > 0) messages.InfoBadge = new InfoBadge { Value = Services.Auth.Unread };
        _sidebar.MenuItems.Add(messages);
        if (!Services.Auth.IsSignedIn) _sidebar.FooterMenuItems.Add(Item(text.SignIn, Symbol.Permissions, "/login"));
        _sidebar.FooterMenuItems.Add(Item(text.NavSettings, Symbol.Setting, "/settings"));
    }

    /// <summary>
    /// A passing note above the page; success false shows it as an error.
    /// </summary>
    public void ShowStatus(string message, bool success = true)
    {
        _status.Message = message;
        _status.Severity = success ? InfoBarSeverity.Success : InfoBarSeverity.Error;
        _status.IsOpen = true;
    }

    /// <summary>
    /// Opens an app route such as "/login?return=/settings" (NavigationService.OpenRoute).
    /// </summary>
    public Task NavigateAsync(string route)
    {
        Services.Navigation.OpenRoute(route);
        // Navigation happens synchronously, so the returned task is already complete.
        return Task.CompletedTask;
    }

    public void ApplyTheme(AppearancePreference theme)
    {
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = theme switch { AppearancePreference.Light => ElementTheme.Light, AppearancePreference.Dark => ElementTheme.Dark, _ => ElementTheme.Default };
            // The palette follows ActualTheme rather than the preference, so System resolves to
            // the theme the root actually shows.
            Brushes.ApplyPalette(root.ActualTheme == ElementTheme.Dark);
        }
    }

    /// <summary>
    /// Tag holds the route that the ItemInvoked handler passes to OpenRoute.
    /// </summary>
    private static NavigationViewItem Item(string label, Symbol icon, string route) => new() { Content = label, Icon = new SymbolIcon(icon), Tag = route };
}
