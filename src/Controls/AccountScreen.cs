/*
 * Builds a page shell for account screens: a header with a title block and an action slot, then a
 * progress ring, a status banner, a reload button and a form area that wraps Body, all inside a
 * scroll viewer set as the page content. On Loaded it subscribes to session changes and calls
 * ReloadAsync, which replaces the cancellation source, clears Body and awaits the render callback
 * with the new token. Unloaded cancels that source and clears the screen's state. RunAsync lets
 * rendered buttons run one operation at a time against the captured AccountId, disabling the form
 * meanwhile. NativeForms supplies the styled controls, looking styles up in application resources
 * by key.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace QualeRen.Windows.Controls;

public sealed class AccountScreen
{
    private readonly Page _page;
    private readonly AppServices _services;
    private readonly Func<CancellationToken, Task> _render;
    private readonly TextBlock _status;
    private readonly Border _statusBanner;
    private readonly ContentControl _form;
    private readonly Button _retry;
    private readonly ProgressRing _progress;
    private readonly StackPanel _outerStack;
    /// <summary>
    /// Replaced on every reload. Token always reads the current source, so a token captured earlier
    /// stays tied to the reload that issued it.
    /// </summary>
    private CancellationTokenSource _lifetime;
    /// <summary>
    /// True between Loaded and Unloaded. ReloadAsync and RunAsync do nothing outside that window.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set while a RunAsync operation is in flight so a second call returns at once. ReloadAsync
    /// resets it because a cancelled operation's finally skips the reset.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The user id captured at the last reload. RunAsync passes this, not the live session, to
    /// operations.
    /// </summary>
    public string? AccountId { get; private set; }
    public StackPanel Body { get; }
    public StackPanel HeaderActions { get; }
    public CancellationToken Token => _lifetime.Token;
    public string Language => _services.Settings.Language;

    public AccountScreen(
        Page page,
        AppServices services,
        string title,
        string subtitle,
        Func<CancellationToken, Task> render,
        string? kicker = null,
        double maxWidth = 960)
    {
        _page = page;
        _services = services;
        _render = render;
        _status = NativeForms.Text("");
        _form = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Stays hidden until ShowError finds Body empty, which means the render failed before
        // adding content.
        _retry = NativeForms.Button(T("Reload", "重新加载", "Recargar"), ReloadAsync);
        _retry.Visibility = Visibility.Collapsed;
        _progress = new ProgressRing { IsActive = false, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Left };
        _status.Foreground = Helpers.Brushes.Resource("GoldDeepBrush");
        _statusBanner = new Border
        {
            Style = NativeForms.Style("SoftPanelBorder"),
            Padding = new Thickness(14, 10, 14, 10),
            Visibility = Visibility.Collapsed,
            Child = _status
        };
        _lifetime = new CancellationTokenSource();
        Body = new StackPanel { Spacing = 18 };
        HeaderActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };

        var header = new Grid { ColumnSpacing = 16 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titles = new StackPanel { Spacing = 4 };
        if (!string.IsNullOrWhiteSpace(kicker)) titles.Children.Add(NativeForms.Text(kicker, "KickerText"));
        titles.Children.Add(NativeForms.Text(title, "DisplayText"));
        if (!string.IsNullOrWhiteSpace(subtitle)) titles.Children.Add(NativeForms.Text(subtitle, "BodyMutedText"));
        header.Children.Add(titles);
        Grid.SetColumn(HeaderActions, 1);
        header.Children.Add(HeaderActions);
        _outerStack = new StackPanel { Padding = new Thickness(36, 28, 36, 44), Spacing = 16, MaxWidth = maxWidth, HorizontalAlignment = HorizontalAlignment.Stretch };
        _outerStack.Children.Add(header);
        _form.Content = Body;
        _outerStack.Children.Add(_progress);
        _outerStack.Children.Add(_statusBanner);
        _outerStack.Children.Add(_retry);
        _outerStack.Children.Add(_form);
        page.Background = Helpers.Brushes.Resource("CanvasBrush");
        page.Content = new ScrollViewer
        {
            Content = _outerStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // At 760 pixels wide or less the side padding shrinks. For example, a 700-wide page gets
        // 16 and a 761-wide page gets 36.
        page.SizeChanged += (_, e) =>
        {
            var narrow = e.NewSize.Width <= 760;
            _outerStack.Padding = narrow ? new Thickness(16, 20, 16, 32) : new Thickness(36, 28, 36, 44);
        };
        // Subscribing here and unsubscribing in Unloaded keeps one handler per load across
        // repeated navigation.
        page.Loaded += async (_, _) =>
        {
            _active = true;
            _services.Auth.SessionChanged += SessionChanged;
            await ReloadAsync();
        };
        page.Unloaded += (_, _) =>
        {
            _active = false;
            _services.Auth.SessionChanged -= SessionChanged;
            // After this cancel, any in-flight reload or operation skips its error display and its
            // finally-block UI updates, since those check the token.
            _lifetime.Cancel();
            Body.Children.Clear();
            AccountId = null;
            Status("");
        };
    }

    /// <summary>
    /// Reloads only when the signed-in user differs from the captured AccountId. For example,
    /// signing out makes CurrentUser null against a non-null id. The reload is queued on the page's
    /// dispatcher queue.
    /// </summary>
    private void SessionChanged(object? sender, EventArgs args)
    {
        if (AccountId != _services.Auth.CurrentUser?.Id)
            _page.DispatcherQueue.TryEnqueue(async () => await ReloadAsync());
    }

    public async Task ReloadAsync()
    {
        if (!_active) return;
        // Cancelling the previous source makes an earlier render see a cancelled token and leave
        // the progress ring, form and status to this newer call.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _lifetime = new CancellationTokenSource();
        var token = Token;
        _busy = false;
        Body.Children.Clear();
        Status("");
        _retry.Visibility = Visibility.Collapsed;
        _progress.IsActive = true;
        _progress.Visibility = Visibility.Visible;
        try
        {
            await _services.Auth.EnsureInitializedAsync();
            // Checked after the await so that an unload or newer reload during auth initialization
            // stops before AccountId is overwritten.
            token.ThrowIfCancellationRequested();
            AccountId = _services.Auth.CurrentUser?.Id;
            await _render(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (!token.IsCancellationRequested) ShowError(error);
        }
        finally
        {
            // Only the reload that still owns the current token restores the UI. A superseded one
            // would otherwise hide the newer reload's spinner.
            if (!token.IsCancellationRequested)
            {
                _progress.IsActive = false;
                _progress.Visibility = Visibility.Collapsed;
                // Re-enabled here because a RunAsync cancelled by this reload leaves the form
                // disabled.
                _form.IsEnabled = true;
            }
        }
    }

    public async Task RunAsync(Func<string, CancellationToken, Task> operation)
    {
        // Returns without effect when inactive, already busy, or signed out with AccountId null.
        if (!_active || _busy || AccountId is not { } account) return;
        var token = Token;
        _busy = true;
        _form.IsEnabled = false;
        Status("");
        try
        {
            // The account check runs both before and after the operation with the same account and
            // token. Anything it throws is handled like a failure of the operation.
            _services.Account.RequireAccount(account, token);
            await operation(account, token);
            _services.Account.RequireAccount(account, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (!token.IsCancellationRequested) ShowError(error);
        }
        finally
        {
            // When cancelled by a reload or unload, _busy and the form are left unchanged, and
            // ReloadAsync resets both.
            if (!token.IsCancellationRequested)
            {
                _busy = false;
                _form.IsEnabled = true;
            }
        }
    }

    public void Status(string message, bool isError = false)
    {
        _status.Text = message;
        _status.Foreground = Helpers.Brushes.Resource(isError ? "DangerBrush" : "GoldDeepBrush");
        // An empty or whitespace message hides the banner, so Status("") is how callers clear it.
        _statusBanner.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ShowError(Exception error)
    {
        // Only ApiException and ArgumentException messages reach the user. Every other exception
        // shows a generic localized text.
        var message = error is ApiException or ArgumentException
            ? error.Message
            : T("This could not be completed. Please try again.", "暂时无法完成，请重试。", "No se pudo completar. Inténtalo de nuevo.");
        Status(message, true);
        // The retry button appears only when nothing was rendered. A failure inside a rendered
        // form keeps the form and shows only the banner.
        if (Body.Children.Count == 0) _retry.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Chooses by the current settings language via UiText.Pick. The two-argument form passes
    /// English as the third choice.
    /// </summary>
    public string T(string en, string zh, string es) => UiText.Pick(Language, en, zh, es);
    public string T(string en, string zh) => UiText.Pick(Language, en, zh, en);

    /// <summary>
    /// Returns true when a user id was captured. Otherwise it appends the sign-in card to Body and
    /// returns false so the render can stop.
    /// </summary>
    public bool RequireSignIn()
    {
        if (AccountId is not null) return true;
        Body.Children.Add(NativeForms.SignInCard(_services));
        return false;
    }
}

/// <summary>
/// Each helper builds a control styled from application resources. A missing style key gives a null
/// style rather than an error.
/// </summary>
public static class NativeForms
{
    /// <summary>
    /// The card that asks a guest to sign in, in the settings language.
    /// </summary>
    public static Border SignInCard(AppServices services)
    {
        // Texts are picked once, when the card is built, from the language setting at that moment.
        string T(string en, string zh, string es) => UiText.Pick(services.Settings.Language, en, zh, es);
        return Card(
            T("Your account", "你的账号", "Tu cuenta"),
            Text(T("Sign in or create an account to continue.", "登录或创建账号后继续。", "Inicia sesión o crea una cuenta para continuar."), "BodyMutedText"),
            Button(T("Sign in", "登录", "Iniciar sesión"), () =>
            {
                // Button expects a Func<Task>, so this synchronous navigation returns a completed
                // task.
                services.Navigation.OpenLogin(false);
                return Task.CompletedTask;
            }, true));
    }

    public static TextBlock Text(string value, string style = "BodyText") => new()
    {
        Text = value,
        Style = Style(style),
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true
    };

    /// <summary>
    /// Returns null when the key is absent or the resource is not a Style, which leaves the control
    /// on its default style.
    /// </summary>
    public static Style? Style(string key) => Application.Current.Resources.TryGetValue(key, out var style) ? style as Style : null;

    public static Button Button(string label, Func<Task> action, bool primary = false, bool danger = false)
    {
        // When both flags are set, danger takes precedence over primary.
        var style = danger ? "DangerButtonStyle" : primary ? "PrimaryButtonStyle" : "SecondaryButtonStyle";
        var button = new Button { Content = label, Style = Style(style), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += async (_, _) =>
        {
            // Disabling the button while the action runs ignores repeat clicks. The finally
            // re-enables it even when the action throws.
            button.IsEnabled = false;
            try { await action(); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 12 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>A 1px divider for separating content inside a card.</summary>
    public static Border Hairline() => new()
    {
        Height = 1,
        Background = Helpers.Brushes.Resource("HairlineBrush"),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>A small status label rendered as a pill.</summary>
    public static Border Pill(string text, bool accent = false, bool mono = false)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11.0,
            Foreground = Helpers.Brushes.Resource(accent ? "GoldDeepBrush" : "MutedBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The mono font is applied only if the resource exists and is a FontFamily.
        if (mono && Application.Current.Resources.TryGetValue("MonoFontFamily", out var font) && font is FontFamily family) label.FontFamily = family;
        // A corner radius of 999 exceeds half the height, so both ends round fully into a pill.
        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3, 10, 3),
            Background = Helpers.Brushes.Resource(accent ? "GoldSoftBrush" : "TrayBrush"),
            BorderBrush = Helpers.Brushes.Resource(accent ? "GoldBrush" : "HairlineBrush"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label
        };
    }

    public static Border Card(string heading, params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 12 };
        if (!string.IsNullOrWhiteSpace(heading)) stack.Children.Add(Text(heading, "SectionTitleText"));
        foreach (var child in children) stack.Children.Add(child);
        // Falls back to CardBorder when FramedTrayBorder is not defined.
        return new Border
        {
            Style = Style("FramedTrayBorder") ?? Style("CardBorder"),
            Padding = new Thickness(22, 20, 22, 20),
            Child = stack
        };
    }

    /// <summary>
    /// The maxLength cap, 256 by default, limits what the user can type into the box.
    /// </summary>
    public static TextBox Field(string label, string value = "", int maxLength = 256, string placeholder = "") => new()
    {
        Header = label,
        Text = value,
        MaxLength = maxLength,
        PlaceholderText = placeholder,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Style = Style("FieldBoxStyle")
    };

    /// <summary>
    /// Shows a modal ContentDialog and returns true only when the user pressed
    /// the primary button.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Page page, string title, string body, string confirm, string cancel)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = page.XamlRoot,
            Title = title,
            Content = Text(body),
            PrimaryButtonText = confirm,
            CloseButtonText = cancel,
            DefaultButton = ContentDialogButton.Close
        };
        // Any result other than Primary, including closing the dialog, gives false. The default
        // button is the cancel one.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
