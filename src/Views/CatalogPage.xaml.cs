/*
 * Displays the course catalog and keeps its controls in step with a CatalogViewModel built from
 * the app services. Control events push values into the view model, and UpdateState then copies
 * the view model's title and flags into visibility and error-bar settings; UpdateState also runs
 * on every PropertyChanged. While the page is loaded it listens to the catalog Updated event and
 * refreshes on each one. A single cancellation source is cancelled on Unloaded, so late
 * completions stop touching the UI.
 */
using QualeRen.Windows.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace QualeRen.Windows.Views;

public sealed partial class CatalogPage : Page
{
    private readonly CatalogViewModel _viewModel;
    /// <summary>
    /// Cancelled when the page unloads. The load and refresh calls receive its token, and the code
    /// that follows them checks it before touching controls.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Sets the availability box to its first option only on the first navigation, so returning to
    /// the page keeps the user's earlier choice.
    /// </summary>
    private bool _boxesInitialized;

    public CatalogPage()
    {
        InitializeComponent();
        _viewModel = new CatalogViewModel(App.CurrentApp.Services);
        DataContext = _viewModel;
        _viewModel.PropertyChanged += (_, _) => UpdateState();
        Loaded += (_, _) =>
        {
            App.CurrentApp.Services.Catalog.Updated += OnCatalogUpdated;
            // When offline catalog data is already available, refresh at once instead of waiting
            // for the next Updated event.
            if (App.CurrentApp.Services.Catalog.Offline.Available)
            {
                OnCatalogUpdated(this, EventArgs.Empty);
            }
        };
        Unloaded += (_, _) =>
        {
            // Cancel before unsubscribing, so a refresh that is already running ends as a
            // cancellation and is ignored instead of opening the error bar.
            _lifetime.Cancel();
            App.CurrentApp.Services.Catalog.Updated -= OnCatalogUpdated;
        };
    }

    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A width of 760 or less counts as compact. For example, 700 gives 16-unit side padding
        // and 1024 gives 36.
        var compact = e.NewSize.Width <= 760;
        HeaderPanel.Padding = compact
            ? new Thickness(16, 18, 16, 10)
            : new Thickness(36, 28, 36, 12);
        GridContainer.Padding = compact
            ? new Thickness(16, 4, 16, 20)
            : new Thickness(36, 4, 36, 24);
    }

    /// <summary>
    /// This handler is async void, so every failure is caught here. A cancellation caused by
    /// unloading is ignored. Any other error opens the error bar with the localized message, unless
    /// the page is already unloading.
    /// </summary>
    private async void OnCatalogUpdated(object sender, EventArgs args)
    {
        try
        {
            await _viewModel.RefreshCatalogAsync(_lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            if (!_lifetime.IsCancellationRequested)
            {
                ErrorBar.IsOpen = true;
                ErrorBar.Message = _viewModel.L.Error;
            }
        }
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (!_boxesInitialized)
        {
            _boxesInitialized = true;
            AvailabilityBox.SelectedIndex = 0;
        }
        _viewModel.ConfigureSubjectFromNavigation(e.Parameter as string);
        await _viewModel.LoadAsync(false, _lifetime.Token).ConfigureAwait(true);
        // Skip UpdateState if the page unloaded while the load was running.
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }
        UpdateState();
    }

    private void UpdateState()
    {
        TitleText.Text = _viewModel.HeaderTitle;
        TrackingButton.Visibility =
            App.CurrentApp.Services.Auth.TrackingEnabled ? Visibility.Visible : Visibility.Collapsed;
        DisciplineScroller.Visibility =
            _viewModel.ShowDisciplinePills ? Visibility.Visible : Visibility.Collapsed;
        TracksExpander.Visibility =
            _viewModel.HasTracks ? Visibility.Visible : Visibility.Collapsed;
        ChemistryLabBanner.Visibility =
            _viewModel.ShowChemistryLabCard ? Visibility.Visible : Visibility.Collapsed;
        LoadingOverlay.Visibility =
            _viewModel.IsLoading ? Visibility.Visible : Visibility.Collapsed;
        // The empty overlay needs both zero items and no load in progress, so an empty list during
        // loading shows only the loading overlay.
        EmptyOverlay.Visibility =
            !_viewModel.IsLoading && _viewModel.Items.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        ErrorBar.IsOpen = _viewModel.HasError;
        ErrorBar.Message = _viewModel.ErrorMessage;
    }

    private void OnTrackingClick(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Services.Navigation.OpenTracking("");
    }

    private void OnOpenChemLabClick(object sender, RoutedEventArgs e)
    {
        App.CurrentApp.Services.Navigation.OpenLesson("lab_chemistry");
    }

    private void OnSearchGotFocus(object sender, RoutedEventArgs e)
    {
        SearchBox.ItemsSource = _viewModel.SearchSuggestions(SearchBox.Text);
    }

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Suggestions refresh only for typed input. Text set from code, such as on submit or when
        // filters are cleared, still updates SearchText below.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            sender.ItemsSource = _viewModel.SearchSuggestions(sender.Text);
        }

        _viewModel.SearchText = sender.Text;
        UpdateState();
    }

    private async void OnSearchSubmitted(
        AutoSuggestBox sender,
        AutoSuggestBoxQuerySubmittedEventArgs args
    )
    {
        // A chosen suggestion takes priority over the typed query. The box text is set to that
        // term so the box and the filter show the same value.
        var text = args.ChosenSuggestion as string ?? args.QueryText;
        sender.Text = text;
        _viewModel.SearchText = text;
        await _viewModel.RecordSearchAsync(text).ConfigureAwait(true);
        UpdateState();
    }

    private void OnSearchSuggestionChosen(
        AutoSuggestBox sender,
        AutoSuggestBoxSuggestionChosenEventArgs args
    )
    {
        if (args.SelectedItem is string text)
        {
            sender.Text = text;
        }
    }

    private async void OnSectionClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string section })
        {
            await _viewModel.SelectSectionAsync(section).ConfigureAwait(true);
            UpdateState();
        }
    }

    private void OnTrackClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string track })
        {
            _viewModel.ToggleTrackFilter(track);
            UpdateState();
        }
    }

    private void OnAvailabilityChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AvailabilityBox.SelectedItem is AvailabilityOption option)
        {
            _viewModel.SelectedAvailability = option.Id;
            UpdateState();
        }
    }

    private async void OnCourseClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on items that are not ready are ignored.
        if (e.ClickedItem is CatalogItem item && item.IsReady)
        {
            await _viewModel.OpenLessonAsync(item).ConfigureAwait(true);
        }
    }

    private async void OnBookmarkClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
        {
            // The button's Tag holds the item id, which is looked up in the current Items. An id
            // that is not in the list does nothing.
            var item = _viewModel.Items.FirstOrDefault(candidate => candidate.Id == id);
            if (item is not null)
            {
                await _viewModel.ToggleBookmarkAsync(item).ConfigureAwait(true);
            }
        }
    }

    private async void OnCompleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
        {
            var item = _viewModel.Items.FirstOrDefault(candidate => candidate.Id == id);
            if (item is not null)
            {
                await _viewModel.ToggleCompletedAsync(item).ConfigureAwait(true);
            }
        }
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        AvailabilityBox.SelectedIndex = 0;
        _viewModel.ResetFilters();
        UpdateState();
    }
}
