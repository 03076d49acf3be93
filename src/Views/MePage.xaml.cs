/*
 * Code-behind for the account page. It builds a view model from the app services, refreshes it on
 * each navigation, and then fetches the signed-in account's profile to set the banner, avatar and
 * verification badge. One cancellation source is shared by navigation, session changes and unload,
 * so each of them can abandon an in-flight load before images are cleared or reloaded. After every
 * view-model change, UpdateVisibility recomputes which panels and buttons show, and the click
 * handlers send the user on through the Navigation service.
 */
using System;
using QualeRen.Windows.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml;
using System.Threading;
using QualeRen.Windows.Helpers;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;

namespace QualeRen.Windows.Views;

public sealed partial class MePage : Page
{
    private readonly MeViewModel _viewModel;
    private string? _accountId;
    /// <summary>
    /// Replaced on every OnNavigatedTo and cancelled by Unloaded and by an account switch, so only
    /// the latest load may write to the UI.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    public MePage()
    {
        InitializeComponent();
        _viewModel = new MeViewModel(App.CurrentApp.Services);
        DataContext = _viewModel;
        // The account id is captured at construction so OnSessionChanged can tell a real account
        // switch from a session event for the same user.
        _accountId = App.CurrentApp.Services.Auth.CurrentUser?.Id;
        // The handler is added on Loaded and removed on Unloaded, so it is attached only while the
        // page is in the tree.
        Loaded += (_, _) => { App.CurrentApp.Services.Auth.SessionChanged += OnSessionChanged; };
        Unloaded += (_, _) =>
        {
            App.CurrentApp.Services.Auth.SessionChanged -= OnSessionChanged;
            _lifetime.Cancel();
            ProfileBannerHost.Child = null;
            AccountPhoto.ProfilePicture = null;
        };
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Widths up to 760 count as narrow: 760 gives the compact layout, and 761 gives the wide
        // one.
        var narrow = e.NewSize.Width <= 760;
        RootStack.Padding = narrow ? new(16, 18, 16, 32) : new(36, 28, 36, 44);
        HeroActionRow.Orientation = narrow
            ? Orientation.Vertical
            : Orientation.Horizontal;
        if (narrow)
        {
            // Columns 2 and 3 shrink to zero width, and the publications and tracking buttons move
            // into row 1 under columns 0 and 1, turning one row of four into a two-by-two block.
            QuickHubGrid.ColumnDefinitions[2].Width = new(0);
            QuickHubGrid.ColumnDefinitions[3].Width = new(0);
            Grid.SetRow(HubPublicationsBtn, 1);
            Grid.SetColumn(HubPublicationsBtn, 0);
            Grid.SetRow(HubTrackingBtn, 1);
            Grid.SetColumn(HubTrackingBtn, 1);
        }
        else
        {
            // Restores equal star widths, so all four hub buttons share row 0 again.
            QuickHubGrid.ColumnDefinitions[2].Width =
                new(1, GridUnitType.Star);
            QuickHubGrid.ColumnDefinitions[3].Width =
                new(1, GridUnitType.Star);
            Grid.SetRow(HubPublicationsBtn, 0);
            Grid.SetColumn(HubPublicationsBtn, 2);
            Grid.SetRow(HubTrackingBtn, 0);
            Grid.SetColumn(HubTrackingBtn, 3);
        }
    }

    private void OnSessionChanged(object? sender, EventArgs args)
    {
        // Visibility is refreshed for every session event, including ones where the account stays
        // the same; the update is queued on the page's dispatcher queue.
        DispatcherQueue.TryEnqueue(UpdateVisibility);
        var newId = App.CurrentApp.Services.Auth.CurrentUser?.Id;
        // An unchanged id, including null to null, ends here after the visibility refresh.
        if (_accountId == newId) return;
        _accountId = newId;
        // Cancel in-flight profile fetch and release the old avatar/banner.
        _lifetime.Cancel();
        ProfileBannerHost.Child = null;
        AccountPhoto.ProfilePicture = null;
        // Re-run the profile load for the new account.
        DispatcherQueue.TryEnqueue(() =>
        {
            // The Me page is shown again only if this page is still loaded, so a detached page
            // does not trigger navigation.
            if (IsLoaded) App.CurrentApp.Services.Navigation.ShowMe();
        });
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Cancels and disposes the previous load's source before making a new one; the token is
        // kept locally so later replacements cannot affect this run's checks.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _lifetime = new CancellationTokenSource();
        var token = _lifetime.Token;
        await _viewModel.RefreshAsync(token);
        // If navigation, unload or an account switch cancelled the refresh, the method stops
        // without touching the UI.
        if (token.IsCancellationRequested) return;
        UpdateTabButtons();
        UpdateVisibility();
        var services = App.CurrentApp.Services;
        var account = services.Auth.CurrentUser?.Id;
        // When nobody is signed in, no profile fetch is made.
        if (account is null) return;
        try
        {
            var profile =
                await services.Account.ProfileAsync(account, token);
            services.Account.RequireAccount(account, token);
            // A banner is built only when one exists with a non-blank URL; otherwise the host
            // keeps its current child.
            if (profile.Banner is { } banner &&
                !string.IsNullOrWhiteSpace(banner.Url))
            {
                var view = new Controls.ProfileBannerView { Height = 152 };
                view.Set(banner.Url, banner.X, banner.Y);
                ProfileBannerHost.Child = view;
            }
            // If ProfileImageUri returns null, the avatar is left as it is.
            var avatar = Helpers.UriPolicy.ProfileImageUri(profile.AvatarUrl);
            if (avatar is not null)
            {
                AccountPhoto.ProfilePicture =
                    new BitmapImage(avatar);
            }
            _viewModel.IsVerified = profile.Verified;
            // A null verification title becomes an empty string so the label never gets null text.
            _viewModel.VerificationTitle = profile.Verification ?? "";
            UpdateVisibility();
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private void UpdateVisibility()
    {
        var signed = _viewModel.IsSignedIn;
        AccountHeroPanel.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        SignedOutPanel.Visibility = signed ? Visibility.Collapsed : Visibility.Visible;
        PublicProfileButton.Visibility = string.IsNullOrWhiteSpace(_viewModel.Handle) ? Visibility.Collapsed : Visibility.Visible;
        UidPill.Visibility = string.IsNullOrWhiteSpace(_viewModel.UidText) ? Visibility.Collapsed : Visibility.Visible;
        VerifiedBadge.Visibility = _viewModel.IsVerified ? Visibility.Visible : Visibility.Collapsed;
        VerifiedLabel.Text = _viewModel.VerificationTitle;
        // The tracking button stays enabled when signed out because clicking it then opens login;
        // when it is disabled, it is dimmed to half opacity.
        HubTrackingBtn.IsEnabled = !signed || App.CurrentApp.Services.Auth.TrackingEnabled;
        HubTrackingBtn.Opacity = HubTrackingBtn.IsEnabled ? 1.0 : 0.5;
        GuestImportPanel.Visibility = signed && _viewModel.HasGuest ? Visibility.Visible : Visibility.Collapsed;
        // The sync row shows when there is status text or pending items; Sync Now appears only
        // when the pending count is above zero.
        SyncStatusRow.Visibility = _viewModel.Status.Length > 0 || _viewModel.PendingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncNowButton.Visibility = _viewModel.PendingCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyLibraryText.Visibility = _viewModel.ActiveItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTabButtons()
    {
        // These strings must match the ones passed to SelectLibraryTab. Any other LibraryTab value
        // leaves all three tabs styled as inactive.
        StyleTab(TabRecentBtn, _viewModel.LibraryTab == "recent");
        StyleTab(TabSavedBtn, _viewModel.LibraryTab == "saved");
        StyleTab(TabCompletedBtn, _viewModel.LibraryTab == "completed");
    }

    private static void StyleTab(Button btn, bool active)
    {
        // Brushes are looked up by resource key; the active tab gets the card background and ink
        // text.
        btn.Background = active ? Brushes.Resource("CardBrush") : Brushes.Resource("TransparentBrush");
        btn.Foreground = active ? Brushes.Resource("InkBrush") : Brushes.Resource("MutedBrush");
    }

    private void OnTabRecentClick(object sender, RoutedEventArgs e)
    {
        // The tab is selected first, then the styles and visibility are updated, because the
        // empty-library text depends on the newly active items.
        _viewModel.SelectLibraryTab("recent"); UpdateTabButtons(); UpdateVisibility();
    }

    private void OnTabSavedClick(object sender, RoutedEventArgs e)
    {
        _viewModel.SelectLibraryTab("saved"); UpdateTabButtons(); UpdateVisibility();
    }

    private void OnTabCompletedClick(object sender, RoutedEventArgs e)
    {
        _viewModel.SelectLibraryTab("completed"); UpdateTabButtons(); UpdateVisibility();
    }

    private void OnMessagesClick(object sender, RoutedEventArgs e) =>
        App.CurrentApp.Services.Navigation.ShowMessages();
    private void OnFriendsClick(object sender, RoutedEventArgs e) =>
        App.CurrentApp.Services.Navigation.ShowFriends();
    private void OnPublicationsClick(object sender, RoutedEventArgs e)
    {
        // Signed-out users are sent to login instead of management.
        if (_viewModel.IsSignedIn)
            App.CurrentApp.Services.Navigation.OpenManagement();
        else
            App.CurrentApp.Services.Navigation.OpenLogin();
    }

    private void OnTrackingClick(object sender, RoutedEventArgs e)
    {
        // When signed in with tracking disabled, the click does nothing, matching the dimmed
        // button.
        if (!_viewModel.IsSignedIn)
        {
            App.CurrentApp.Services.Navigation.OpenLogin();
            return;
        }
        if (App.CurrentApp.Services.Auth.TrackingEnabled)
            App.CurrentApp.Services.Navigation.OpenTracking();
    }

    private void OnEditProfileClick(object sender, RoutedEventArgs e) =>
        App.CurrentApp.Services.Navigation.OpenProfile();

    private void OnPublicProfileClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_viewModel.Handle))
            App.CurrentApp.Services.Navigation.OpenPublicProfile(_viewModel.Handle);
    }

    private void OnSignInClick(object sender, RoutedEventArgs e) =>
        App.CurrentApp.Services.Navigation.OpenLogin();
    /// <summary>
    /// Same login flow as sign-in, with true passed in.
    /// </summary>
    private void OnSignUpClick(object sender, RoutedEventArgs e) =>
        App.CurrentApp.Services.Navigation.OpenLogin(true);
    private async void OnSignOutClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.SignOutAsync();
        // Banner and avatar are cleared after sign-out so the previous account's images do not
        // stay on screen.
        ProfileBannerHost.Child = null;
        AccountPhoto.ProfilePicture = null;
        UpdateVisibility();
    }
    private async void OnSyncNowClick(object sender, RoutedEventArgs e) 
    { await _viewModel.SyncNowAsync(); UpdateVisibility(); }
    private async void OnImportClick(object sender, RoutedEventArgs e) 
    { await _viewModel.ImportGuestAsync(); UpdateVisibility(); }
    private void OnLearningClick(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is a string open a lesson; any other sender is ignored.
        if (sender is Button { Tag: string href })
            App.CurrentApp.Services.Navigation.OpenLesson(href);
    }
}
