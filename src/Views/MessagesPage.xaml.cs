/*
 * Code-behind for the messages page, built around a MessagesViewModel that is created from the
 * app's services and used as the DataContext. Navigating to the page or pressing refresh runs a
 * full load. After each awaited view-model operation, UpdateState recomputes which overlays,
 * buttons and status text are visible from the view model's flags. The copy and open-link handlers
 * find the message whose Id matches the button's Tag. Links are routed to in-app post, lesson or
 * profile pages when possible, and otherwise opened externally.
 */
namespace QualeRen.Windows.Views;

using System.Diagnostics.CodeAnalysis;
using QualeRen.Windows.Controls;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using QualeRen.Windows.ViewModels;

public sealed partial class MessagesPage : Page
{
    private readonly MessagesViewModel _viewModel;

    public MessagesPage()
    {
        this.InitializeComponent();
        _viewModel = new MessagesViewModel(App.CurrentApp.Services);
        this.DataContext = _viewModel;
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Widths up to and including 760 use the compact padding, so 760 is narrow and 761 is
        // wide.
        var narrow = e.NewSize.Width <= 760;
        HeaderGrid.Padding = narrow ? new Thickness(16, 16, 16, 10) : new Thickness(36, 24, 36, 12);
        BodyGrid.Padding = narrow ? new Thickness(16, 4, 16, 20) : new Thickness(36, 4, 36, 24);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The overlay is shown before awaiting so it is visible for the whole load; UpdateState
        // hides it afterwards once IsLoading is false.
        LoadingOverlay.Visibility = Visibility.Visible;
        await _viewModel.LoadAsync(true);
        UpdateState();
    }

    private void UpdateState()
    {
        // Loading takes priority over every other overlay. The signed-out overlay appears only
        // after loading. The state overlay needs a signed-in user plus either an error or an empty
        // list, so at most one of the three is visible.
        LoadingOverlay.Visibility = _viewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        SignedOutOverlay.Visibility = !_viewModel.IsLoading && !_viewModel.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        var stateVisible = !_viewModel.IsLoading && _viewModel.IsSignedIn && (_viewModel.HasError || _viewModel.IsEmpty);
        StateOverlay.Visibility = stateVisible ? Visibility.Visible : Visibility.Collapsed;
        if (_viewModel.HasError)
        {
            StateTitle.Text = _viewModel.L.MessagesErrorTitle;
            // An empty ErrorMessage falls back to the localized generic error body.
            StateBody.Text = _viewModel.ErrorMessage.Length > 0 ? _viewModel.ErrorMessage : _viewModel.L.MessagesErrorBody;
        }
        else
        {
            StateTitle.Text = _viewModel.L.NoMessages;
            StateBody.Text = _viewModel.L.MessagesSubtitle;
        }
        // Load more is hidden while loading, even when more pages exist.
        LoadMoreButton.Visibility = _viewModel.HasMore && !_viewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Visibility = _viewModel.Status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnLoadMoreClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadMoreAsync();
        UpdateState();
    }

    private async void OnMarkAllReadClick(object sender, RoutedEventArgs e)
    {
        // App-wide message awareness is refreshed only when MarkAllReadAsync returns true, but
        // UpdateState runs either way.
        if (await _viewModel.MarkAllReadAsync()) App.CurrentApp.RefreshMessageAwareness();
        UpdateState();
    }

    private void OnCopyMessageClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the message Id as a string; other Tags, or an Id with no
        // matching message, do nothing.
        if (sender is Button b && b.Tag is string id)
        {
            var item = _viewModel.Messages.FirstOrDefault(m => m.Id == id);
            if (item is not null)
            {
                var p = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                p.SetText(item.Body);
                global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(p);
                // Setting Status to a non-empty text makes UpdateState reveal StatusText.
                _viewModel.Status = _viewModel.L.Copied;
                UpdateState();
            }
        }
    }

    private async void OnOpenLinkClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string id)
        {
            var item = _viewModel.Messages.FirstOrDefault(m => m.Id == id);
            // Messages without a PrimaryLink are ignored.
            if (item?.PrimaryLink is { } url)
            {
                var decision = NativeDocumentPolicy.RouteTarget(url);
                var nav = App.CurrentApp.Services.Navigation;
                // Each in-app case also needs its id to be non-null; a Post decision with a null
                // PostId falls through to default and is treated like any other URL.
                switch (decision.Action)
                {
                    case DocumentAction.Post when decision.PostId != null:
                        nav.OpenPost(decision.PostId);
                        return;
                    case DocumentAction.Lesson when decision.LessonId != null:
                        nav.OpenLesson(decision.LessonId);
                        return;
                    case DocumentAction.Profile when decision.AccountId != null:
                        nav.OpenPublicProfile(decision.AccountId);
                        return;
                    default:
                        // The URL is launched only when UriPolicy.IsSafeExternal returns true, and
                        // the launch result is discarded.
                        if (UriPolicy.IsSafeExternal(url)) _ = await global::Windows.System.Launcher.LaunchUriAsync(url);
                        break;
                }
            }
        }
    }

    private void OnSignInClick(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Services.Navigation.OpenLogin(false);
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => App.CurrentApp.Services.Navigation.GoBack();
}
