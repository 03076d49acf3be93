/*
 * Shows a feed of forum posts with scope tabs, search, tag filters, a trending list and paging,
 * and hands the loading and data to a ForumViewModel built in the constructor. Each handler that
 * changes the feed awaits a view model call and then runs UpdateState, which sets every overlay,
 * filter row and paging button from the view model's flags. OnPageSizeChanged adapts the layout to
 * the page width and stores that width in _lastWidth so UpdateState can place the trending list
 * later. Opening posts, profiles, the composer and login goes through
 * App.CurrentApp.Services.Navigation.
 */
using System.Linq;

namespace QualeRen.Windows.Views
{
    public sealed partial class ForumPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Created once in the constructor and also set as DataContext, so XAML bindings and this
        /// code-behind read the same state.
        /// </summary>
        private readonly global::QualeRen.Windows.ViewModels.ForumViewModel _viewModel;

        public ForumPage()
        {
            InitializeComponent();

            _viewModel = new global::QualeRen.Windows.ViewModels.ForumViewModel(App.CurrentApp.Services);
            DataContext = _viewModel;
            // The loading overlay and the load-more button follow each load as it starts and ends.
            _viewModel.PropertyChanged += (_, args) => { if (args.PropertyName == nameof(_viewModel.IsLoading)) UpdateState(); };
            // The refresh tooltip is read from the localized strings once, at construction.
            global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(RefreshBtn, _viewModel.L.Refresh);
        }

        /// <summary>
        /// A non-blank string parameter is treated as a search query: it is put into the search box
        /// and submitted instead of a plain refresh.
        /// </summary>
        protected override async void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Styling the scope buttons before the load shows the current scope while the first
            // request is still running.
            UpdateScopeButtons();

            if (e.Parameter is string searchQuery && !string.IsNullOrWhiteSpace(searchQuery))
            {
                SearchBox.Text = searchQuery;
                await _viewModel.SubmitSearchAsync(searchQuery);
            }
            else
            {
                await _viewModel.LoadAsync(refresh: true);
            }
            UpdateState();
        }

        /// <summary>
        /// Until the first SizeChanged event arrives, UpdateState treats the page as wide (at least
        /// 1080), so the compact trending expander stays hidden.
        /// </summary>
        private double _lastWidth = 1280d;

        /// <summary>
        /// There are two thresholds, so there are three bands. At 900 px the page is neither
        /// compact nor wide: it keeps the 36 px paddings and the write-article button. The trending
        /// column gets width 0, the sidebar card is collapsed, and the expander shows only if there
        /// are trending items.
        /// </summary>
        private void OnPageSizeChanged(object sender, global::Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            _lastWidth = e.NewSize.Width;
            var compact = e.NewSize.Width <= 760;
            var wide = e.NewSize.Width >= 1080;
            HeaderBar.Padding = compact ? new global::Microsoft.UI.Xaml.Thickness(16, 18, 16, 10) : new global::Microsoft.UI.Xaml.Thickness(36, 28, 36, 12);
            ControlsBar.Padding = compact ? new global::Microsoft.UI.Xaml.Thickness(16, 0, 16, 12) : new global::Microsoft.UI.Xaml.Thickness(36, 0, 36, 14);
            FeedArea.Padding = compact ? new global::Microsoft.UI.Xaml.Thickness(16, 2, 16, 20) : new global::Microsoft.UI.Xaml.Thickness(36, 2, 36, 24);
            WriteArticleBtn.Visibility = compact ? global::Microsoft.UI.Xaml.Visibility.Collapsed : global::Microsoft.UI.Xaml.Visibility.Visible;
            TrendingColumn.Width = wide ? new global::Microsoft.UI.Xaml.GridLength(290) : new global::Microsoft.UI.Xaml.GridLength(0);
            TrendingSidebarCard.Visibility = wide ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            CompactTrendingExpander.Visibility = !wide && _viewModel.Trending.Count > 0 ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Used by the refresh button, which also restyles the scope buttons afterwards.
        /// </summary>
        private async global::System.Threading.Tasks.Task ReloadAsync()
        {
            await _viewModel.LoadAsync(refresh: true);
            UpdateState();
        }

        /// <summary>
        /// The view model's flags decide every visibility here. Error is checked before empty and
        /// returns early, so an error message wins over the empty-feed message.
        /// </summary>
        private void UpdateState()
        {
            LoadingOverlay.Visibility = _viewModel.IsLoading ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            // The load-more button appears only when there are more pages and no load is running.
            LoadMoreButton.Visibility = _viewModel.HasMore && !_viewModel.IsLoading ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            EmptyTrendingText.Visibility = _viewModel.Trending.Count == 0 ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            // The test below 1080 matches the not-wide band in OnPageSizeChanged, using the stored
            // width.
            CompactTrendingExpander.Visibility = _lastWidth < 1080 && _viewModel.Trending.Count > 0 ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;

            if (_viewModel.HasActiveFilter)
            {
                ActiveFilterRow.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                // A tag wins over a search query. ActiveTag "news" shows "#news", and with no tag
                // the raw query text is shown.
                ActiveFilterLabel.Text = !string.IsNullOrWhiteSpace(_viewModel.ActiveTag) ? "#" + _viewModel.ActiveTag : _viewModel.SearchQuery;
            }
            else
            {
                ActiveFilterRow.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            }

            if (_viewModel.HasError)
            {
                StateTitle.Text = _viewModel.L.ForumErrorTitle;
                // An empty ErrorMessage falls back to the generic localized error body.
                StateBody.Text = _viewModel.ErrorMessage.Length > 0 ? _viewModel.ErrorMessage : _viewModel.L.ForumErrorBody;
                RetryButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                StateOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                return;
            }

            // The empty state is held back while a load runs, so the overlay does not flash before
            // the first results arrive.
            if (_viewModel.IsEmpty && !_viewModel.IsLoading)
            {
                // The "mine" scope gets its own empty title and body. Every other scope uses the
                // general forum text.
                StateTitle.Text = _viewModel.Scope == "mine" ? _viewModel.L.EmptyMineTitle : _viewModel.L.EmptyForumTitle;
                StateBody.Text = _viewModel.Scope == "mine" ? _viewModel.L.EmptyMineBody : _viewModel.L.EmptyForumBody;
                RetryButton.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
                StateOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
                return;
            }

            // Reached only when there is no error and the feed has content or is still loading.
            StateOverlay.Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the search box before switching scope. The search filter itself is left to
        /// SetScopeAsync.
        /// </summary>
        private async void OnExploreClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SearchBox.Text = "";
            await _viewModel.SetScopeAsync("discover");
            UpdateScopeButtons();
            UpdateState();
        }

        private async void OnLatestClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SearchBox.Text = "";
            await _viewModel.SetScopeAsync("latest");
            UpdateScopeButtons();
            UpdateState();
        }

        private async void OnMineClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // A false result opens the login page and returns. The search text, the button styles
            // and the state are then left as they were, unlike the other scope handlers, which
            // clear the search first.
            if (!await _viewModel.SetScopeAsync("mine"))
            {
                App.CurrentApp.Services.Navigation.OpenLogin();
                return;
            }
            SearchBox.Text = "";
            UpdateScopeButtons();
            UpdateState();
        }

        private void OnSearchGotFocus(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Offers suggestions for whatever is already typed as soon as the box gains focus.
            SearchBox.ItemsSource = _viewModel.SearchSuggestions(SearchBox.Text);
        }

        private async void OnSearchTextChanged(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sender, global::Microsoft.UI.Xaml.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only text the user typed triggers this. Text set from code, such as the clears and
            // the submitted query, does not requery suggestions.
            if (args.Reason == global::Microsoft.UI.Xaml.Controls.AutoSuggestionBoxTextChangeReason.UserInput)
            {
                sender.ItemsSource = _viewModel.SearchSuggestions(sender.Text);
                // Erasing the box while a search is active submits an empty query, which drops the
                // search filter without a separate clear click.
                if (string.IsNullOrWhiteSpace(sender.Text) && !string.IsNullOrWhiteSpace(_viewModel.SearchQuery))
                {
                    await _viewModel.SubmitSearchAsync("");
                    UpdateState();
                }
            }
        }

        private async void OnSearchSubmitted(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sender, global::Microsoft.UI.Xaml.Controls.AutoSuggestBoxQuerySubmittedEventArgs args)
        {
            // A chosen string suggestion takes precedence over the typed text.
            var query = args.ChosenSuggestion as string ?? args.QueryText;
            sender.Text = query;
            await _viewModel.SubmitSearchAsync(query);
            UpdateState();
        }

        private void OnSearchSuggestionChosen(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sender, global::Microsoft.UI.Xaml.Controls.AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            // Only fills the box. The search itself runs when the query is submitted.
            if (args.SelectedItem is string chosen)
            {
                sender.Text = chosen;
            }
        }

        private async void OnClearFilterClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            SearchBox.Text = "";
            await _viewModel.ClearSearchAndTagAsync();
            UpdateState();
        }

        private async void OnTagPillClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The tag text comes from the pill button's Tag property.
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is string tagStr)
            {
                await _viewModel.FilterByTagAsync(tagStr);
                UpdateState();
            }
        }

        /// <summary>
        /// Signed-in users open the composer in "post" mode. Everyone else is sent to login.
        /// </summary>
        private void OnWritePostClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_viewModel.IsSignedIn)
            {
                App.CurrentApp.Services.Navigation.OpenCompose(null, "post");
            }
            else
            {
                App.CurrentApp.Services.Navigation.OpenLogin();
            }
        }

        /// <summary>
        /// Same as OnWritePostClick, but the composer opens in "article" mode.
        /// </summary>
        private void OnWriteArticleClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_viewModel.IsSignedIn)
            {
                App.CurrentApp.Services.Navigation.OpenCompose(null, "article");
            }
            else
            {
                App.CurrentApp.Services.Navigation.OpenLogin();
            }
        }

        private async void OnRefreshClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ReloadAsync();
            UpdateScopeButtons();
        }

        private async void OnLoadMoreClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await _viewModel.LoadMoreAsync();
            UpdateState();
        }

        private void OnFeedItemClick(object sender, global::Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            // Feed items are opened by their Id. A clicked item of any other type is ignored.
            if (e.ClickedItem is global::QualeRen.Windows.ViewModels.PostCardItem post)
            {
                App.CurrentApp.Services.Navigation.OpenPost(post.Id);
            }
        }

        private void OnOpenPostClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Unlike the trending handler, a blank id is rejected here.
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is string id && !string.IsNullOrWhiteSpace(id))
            {
                App.CurrentApp.Services.Navigation.OpenPost(id);
            }
        }

        private void OnTrendingItemClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is string id)
            {
                App.CurrentApp.Services.Navigation.OpenPost(id);
            }
        }

        private void OnAuthorClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The author comes from the button's DataContext, which is the card's PostCardItem.
            // With a blank handle, nothing opens.
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.DataContext is global::QualeRen.Windows.ViewModels.PostCardItem post)
            {
                if (!string.IsNullOrWhiteSpace(post.AuthorHandle))
                {
                    App.CurrentApp.Services.Navigation.OpenPublicProfile(post.AuthorHandle, post.AuthorSnapshot);
                }
            }
        }

        private async void OnLikeClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is string id)
            {
                // The post is looked up by id among the loaded posts. An id that is not in the
                // list does nothing.
                var post = _viewModel.Posts.FirstOrDefault(p => p.Id == id);
                if (post != null)
                {
                    // A false result from the reaction toggle leads to the login page.
                    if (!await _viewModel.ToggleReactionAsync(post, "like"))
                    {
                        App.CurrentApp.Services.Navigation.OpenLogin();
                    }
                }
            }
        }

        private async void OnBookmarkClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is string id)
            {
                var post = _viewModel.Posts.FirstOrDefault(p => p.Id == id);
                if (post != null)
                {
                    // Same flow as OnLikeClick, but with the "bookmark" reaction.
                    if (!await _viewModel.ToggleReactionAsync(post, "bookmark"))
                    {
                        App.CurrentApp.Services.Navigation.OpenLogin();
                    }
                }
            }
        }

        /// <summary>
        /// Exactly one button is highlighted when Scope is one of the three known strings. Any
        /// other value leaves all three unhighlighted.
        /// </summary>
        private void UpdateScopeButtons()
        {
            StyleScope(ExploreButton, _viewModel.Scope == "discover");
            StyleScope(LatestButton, _viewModel.Scope == "latest");
            StyleScope(MineButton, _viewModel.Scope == "mine");
        }

        /// <summary>
        /// Selected buttons get the card background and ink text. The others get a transparent
        /// background and muted text.
        /// </summary>
        private static void StyleScope(global::Microsoft.UI.Xaml.Controls.Button button, bool selected)
        {
            button.Background = selected ? global::QualeRen.Windows.Helpers.Brushes.Resource("CardBrush") : global::QualeRen.Windows.Helpers.Brushes.Resource("TransparentBrush");
            button.Foreground = selected ? global::QualeRen.Windows.Helpers.Brushes.Resource("InkBrush") : global::QualeRen.Windows.Helpers.Brushes.Resource("MutedBrush");
        }
    }
}
