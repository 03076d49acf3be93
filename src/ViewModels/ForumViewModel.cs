/*
 * Drives the forum screen: LoadAsync fills Posts with one page from the forum service, choosing
 * between a tag-filtered feed, a text search or the plain feed for the current scope, and
 * LoadMoreAsync appends later feed pages using the cursor the previous page returned.
 * SubmitSearchAsync, FilterByTagAsync, ClearSearchAndTagAsync and SetScopeAsync change the filter
 * state, clear _loaded and reload with refresh. Each load also starts a trending fetch into
 * Trending. ToCard turns every post into a PostCardItem, and ToggleReactionAsync updates a card
 * locally first, then applies the server's answer or rolls back.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Collections.ObjectModel;

namespace QualeRen.Windows.ViewModels;

public sealed class ForumViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _loading;
    private bool _loadingMore;
    /// <summary>
    /// Set when LoadAsync is called while another load runs; the running load then reloads once
    /// with refresh.
    /// </summary>
    private bool _reloadAfterLoad;
    private bool _hasError;
    private bool _empty;
    /// <summary>
    /// Cursor for the next feed page, taken from NextCursor; null means no further page, and text
    /// search always sets it to null.
    /// </summary>
    private long? _cursor;
    /// <summary>
    /// Set after a successful fill, making a non-refresh LoadAsync return without fetching; filter
    /// changes clear it before reloading.
    /// </summary>
    private bool _loaded;
    private string _errorMessage = "";
    private string _scope = "discover";
    private string _searchQuery = "";
    private string _activeTag = "";
    /// <summary>
    /// Seed sent with discover feed requests; LoadMoreAsync reuses it, and it is replaced only on a
    /// refresh in discover scope, so later pages are requested with the same seed as the first.
    /// </summary>
    private string _discoverSeed = Guid.NewGuid().ToString("D");

    public ObservableCollection<PostCardItem> Posts { get; } = [];
    public ObservableCollection<TrendingItemViewModel> Trending { get; } = [];

    public ForumViewModel(AppServices services)
    {
        _services = services;
        L = new UiText(services.Settings.Language);
    }

    public UiText L { get; }

    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    public bool IsLoadingMore { get => _loadingMore; private set => Set(ref _loadingMore, value); }
    public bool HasError { get => _hasError; private set => Set(ref _hasError, value); }
    public bool IsEmpty { get => _empty; private set => Set(ref _empty, value); }
    public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    public string Scope
    {
        get => _scope;
        private set => Set(ref _scope, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        private set => Set(ref _searchQuery, value);
    }

    public string ActiveTag
    {
        get => _activeTag;
        private set => Set(ref _activeTag, value);
    }

    public bool HasActiveFilter =>
        !string.IsNullOrWhiteSpace(_searchQuery) || !string.IsNullOrWhiteSpace(_activeTag);
    /// <summary>搜索结果不走分页（一次最多 30 条），只在 feed 上翻页。</summary>
    public bool HasMore => _cursor is not null && string.IsNullOrWhiteSpace(_searchQuery);
    public bool IsSignedIn => _services.Auth.IsSignedIn;
    public bool HasTrending => Trending.Count > 0;

    /// <summary>
    /// Example: 20 posts with a cursor and no search text gives L.PostCount(20) followed by "+";
    /// with no posts the text is empty.
    /// </summary>
    public string CountText => Posts.Count > 0 ? L.PostCount(Posts.Count) + (HasMore ? "+" : "") : "";

    /// <summary>本地搜索建议：最近搜索里筛选包含输入的条目（最多 10 条）。</summary>
    public IReadOnlyList<string> SearchSuggestions(string? typed)
    {
        // An empty or blank input returns the whole history with no cap; otherwise matches are
        // case-insensitive substring hits kept in history order.
        var history = _services.Settings.ForumSearchHistory;
        var clean = (typed ?? "").Trim();
        if (clean.Length == 0)
            return history;
        return history
            .Where(item => item.Contains(clean, StringComparison.OrdinalIgnoreCase))
            .Take(10)
            .ToArray();
    }

    public async Task LoadAsync(
        bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        // A call while a load is in flight returns at once; the running load then loads once more
        // so a scope, tag or search changed meanwhile is shown.
        if (_loading)
        {
            _reloadAfterLoad = true;
            return;
        }
        // Because _loaded is set only on success, a failed first load leaves it false and the next
        // plain call fetches again.
        if (_loaded && !refresh)
            return;
        // A plain first load keeps the seed created with the view model; only discover refreshes
        // draw a new one.
        if (refresh && Scope == "discover")
            _discoverSeed = Guid.NewGuid().ToString("D");

        IsLoading = true;
        HasError = false;
        ErrorMessage = "";
        try
        {
            // TOP 5 热榜：并发刷新，失败不影响主流。
            _ = RefreshTrendingAsync(cancellationToken);

            // The trimmed search text picks one of three paths: "#word" with no space, two or more
            // other characters, or anything shorter, including empty.
            var query = _searchQuery.Trim();
            // Example: "#rust" filters the feed by tag "rust", while "#rust lang" contains a space
            // and goes to text search. This path ignores ActiveTag and sends no author id even in
            // "mine" scope.
            if (query.StartsWith('#') && !query.Contains(' '))
            {
                // 搜索框里直接输入 #标签 也算过滤该标签。
                var byTag = query.TrimStart('#');
                var result = await _services.Forum.GetFeedAsync(
                    section: "",
                    before: Scope == "discover" ? 0 : null,
                    authorId: null,
                    limit: 20,
                    cancellationToken: cancellationToken,
                    feedMode: Scope == "discover" ? "discover" : null,
                    seed: Scope == "discover" ? _discoverSeed : null,
                    tag: byTag);
                PopulateFromFeed(result);
            }
            else if (query.Length >= 2)
            {
                // Up to 30 search results replace Posts with no pinned merging, and _cursor is
                // cleared so HasMore and LoadMoreAsync stay off.
                var results = await _services.Forum.SearchAsync(query, limit: 30, cancellationToken);
                Posts.Clear();
                foreach (var dto in results)
                    Posts.Add(ToCard(dto));
                _cursor = null;
                _loaded = true;
                IsEmpty = Posts.Count == 0;
            }
            else
            {
                // Plain feed path, also reached by a one-character query such as "a": "mine" scope
                // adds the signed-in user's id as author, and ActiveTag is sent only when not
                // blank.
                var result = await _services.Forum.GetFeedAsync(
                    cancellationToken: cancellationToken,
                    section: "",
                    before: Scope == "discover" ? 0 : null,
                    authorId: Scope == "mine" ? _services.Auth.CurrentUser?.Id : null,
                    limit: 20,
                    feedMode: Scope == "discover" ? "discover" : null,
                    seed: Scope == "discover" ? _discoverSeed : null,
                    tag: string.IsNullOrWhiteSpace(_activeTag) ? null : _activeTag);
                PopulateFromFeed(result);
            }
            // These properties are computed with no setters, so their changes are raised by hand
            // once Posts and _cursor are final.
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(HasActiveFilter));
        }
        catch (ApiException ex)
        {
            HasError = true;
            ErrorMessage = ex.Message;
            IsEmpty = Posts.Count == 0;
        }
        catch (Exception)
        {
            HasError = true;
            ErrorMessage = L.ForumErrorBody;
            IsEmpty = Posts.Count == 0;
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after IsLoading is cleared so the nested call does not take the early return;
        // refresh bypasses the _loaded check and, in discover scope, draws a new seed.
        if (_reloadAfterLoad)
        {
            _reloadAfterLoad = false;
            await LoadAsync(refresh: true, cancellationToken);
        }
    }

    /// <summary>
    /// Replaces Posts with the pinned-then-feed list from Merge and stores the page's cursor for
    /// LoadMoreAsync.
    /// </summary>
    private void PopulateFromFeed(ForumFeedResponse feed)
    {
        Posts.Clear();
        foreach (var post in Merge(feed))
            Posts.Add(ToCard(post));
        _cursor = feed.NextCursor;
        _loaded = true;
        IsEmpty = Posts.Count == 0;
    }

    private async Task RefreshTrendingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var posts = await _services.Forum.GetTrendingAsync(limit: 5, cancellationToken);
            Trending.Clear();
            // Ranks start at 1 in the server's order and RankLabel pads to two digits, so rank 3
            // shows "03"; a blank title falls back to L.ForumTitle and excerpts are clipped to 88
            // by Format.Clip.
            var rank = 1;
            foreach (var dto in posts)
            {
                var title = string.IsNullOrWhiteSpace(dto.Title)
                    ? L.ForumTitle
                    : dto.Title.Trim();
                Trending.Add(new TrendingItemViewModel
                {
                    Rank = rank,
                    RankLabel = rank.ToString("D2"),
                    Id = dto.Id,
                    Title = title,
                    Excerpt = Format.Clip(dto.Excerpt, 88),
                });
                rank += 1;
            }
            // HasTrending is derived from Trending.Count, so it is raised after the list is
            // rebuilt.
            OnPropertyChanged(nameof(HasTrending));
        }
        catch
        {
            // 加载失败保留旧榜，用户无感。
        }
    }

    /// <summary>搜索结果禁止加载更多。</summary>
    public async Task LoadMoreAsync(CancellationToken cancellationToken = default)
    {
        // A hashtag search also blocks paging here, even though that path stored a cursor, because
        // any non-blank _searchQuery returns early.
        if (_loadingMore || _cursor is null || !string.IsNullOrWhiteSpace(_searchQuery))
            return;

        IsLoadingMore = true;
        try
        {
            var tag = string.IsNullOrWhiteSpace(_activeTag) ? null : _activeTag;
            // Same scope, author, tag and seed as the first page, with before set to the stored
            // cursor.
            var result = await _services.Forum.GetFeedAsync(
                cancellationToken: cancellationToken,
                section: "",
                before: _cursor,
                authorId: Scope == "mine" ? _services.Auth.CurrentUser?.Id : null,
                limit: 20,
                feedMode: Scope == "discover" ? "discover" : null,
                seed: Scope == "discover" ? _discoverSeed : null,
                tag: tag);
            // Only result.Posts is appended, not pinned posts; a post is skipped when a card with
            // the same Id exists, found by a linear scan of Posts.
            foreach (var post in result.Posts)
            {
                if (!Posts.Any(x => x.Id == post.Id))
                    Posts.Add(ToCard(post));
            }
            _cursor = result.NextCursor;
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(CountText));
        }
        catch (ApiException ex)
        {
            // Errors leave the cards and the cursor as they were, so a later call asks for the
            // same page again.
            HasError = true;
            ErrorMessage = ex.Message;
        }
        catch (Exception)
        {
            HasError = true;
            ErrorMessage = L.ForumErrorBody;
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    public async Task SubmitSearchAsync(string query)
    {
        // Queries of two or more characters are saved to history before the reload; the reload
        // always uses refresh and replaces earlier results.
        var clean = (query ?? "").Trim();
        SearchQuery = clean;
        if (clean.Length >= 2)
            await _services.Settings.RecordForumSearchAsync(clean);
        _loaded = false;
        await LoadAsync(refresh: true);
    }

    /// <summary>点话题标签下钻：再次点击同一标签则取消过滤。</summary>
    public async Task FilterByTagAsync(string tag)
    {
        // Example: with ActiveTag "ai", a click on "#ai" clears the filter and "#ml" switches to
        // it; the search text is cleared so LoadAsync takes the plain feed path with the tag.
        var clean = (tag ?? "").Trim().TrimStart('#');
        ActiveTag = ActiveTag == clean ? "" : clean;
        SearchQuery = "";
        _loaded = false;
        await LoadAsync(refresh: true);
    }

    public async Task ClearSearchAndTagAsync()
    {
        SearchQuery = "";
        ActiveTag = "";
        _loaded = false;
        await LoadAsync(refresh: true);
    }

    public async Task<bool> SetScopeAsync(string scope)
    {
        // Returns false only for "mine" while signed out; the same scope with no search text
        // returns true without reloading.
        if (scope == "mine" && !_services.Auth.IsSignedIn)
            return false;
        if (Scope == scope && string.IsNullOrWhiteSpace(_searchQuery))
            return true;
        Scope = scope;
        // The backing field is written directly and its change raised by hand; ActiveTag carries
        // over to the new scope.
        _searchQuery = "";
        OnPropertyChanged(nameof(SearchQuery));
        _loaded = false;
        await LoadAsync(refresh: true);
        return true;
    }

    public async Task<bool> ToggleReactionAsync(PostCardItem card, string kind)
    {
        if (!_services.Auth.IsSignedIn)
            return false;
        // nextActive is the inverse of the chosen reaction's current state; any kind other than
        // "like" is handled as a bookmark.
        var nextActive = kind == "like" ? !card.Liked : !card.Bookmarked;
        // 先本地乐观更新。
        if (kind == "like")
        {
            card.Liked = nextActive;
            // Math.Max keeps the optimistic count from going below zero.
            card.LikeCount = Math.Max(0, card.LikeCount + (nextActive ? 1 : -1));
        }
        else
        {
            card.Bookmarked = nextActive;
        }
        try
        {
            var updated = await _services.Forum.ToggleReactionAsync(card.Id, kind, nextActive);
            // A non-null reply overwrites all three fields with the server's values; a null reply
            // keeps the optimistic ones.
            if (updated is not null)
            {
                card.Liked = updated.Viewer.Like;
                card.LikeCount = updated.Counts.Like;
                card.Bookmarked = updated.Viewer.Bookmark;
            }
            return true;
        }
        catch (Exception)
        {
            // 网络等失败回滚本地态。
            if (kind == "like")
            {
                // Rollback restores the flag and applies the opposite delta, so liking at 4 shows
                // 5 and returns to 4 on failure; true is still returned, leaving false to mean
                // signed out only.
                card.Liked = !nextActive;
                card.LikeCount = Math.Max(0, card.LikeCount + (nextActive ? -1 : 1));
            }
            else
            {
                card.Bookmarked = !nextActive;
            }
            return true;
        }
    }

    /// <summary>置顶优先，其后为 Feed，按 Post.Id 去重。</summary>
    private static IEnumerable<PostDto> Merge(ForumFeedResponse feed)
    {
        // The first occurrence of an Id wins, so a post that is both pinned and in the feed keeps
        // its pinned position; the sequence is produced lazily as PopulateFromFeed enumerates it.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var post in feed.Pinned.Concat(feed.Posts))
        {
            if (seen.Add(post.Id))
                yield return post;
        }
    }

    private PostCardItem ToCard(PostDto post)
    {
        var language = _services.Settings.Language;
        var title = BlockRenderer.Title(post, language);
        var excerpt = BlockRenderer.BodyExcerpt(post, language);
        // An excerpt equal to the title is blanked, which collapses it on the card through
        // ExcerptVisibility.
        if (string.Equals(excerpt, title, StringComparison.Ordinal))
            excerpt = "";
        var rawHandle = post.Author.Handle ?? "";
        // Example: handle "ana" gives AuthorHandleText "@ana"; a null or empty handle leaves both
        // handle fields empty.
        var handleText = rawHandle.Length > 0 ? "@" + rawHandle : "";
        ImageSource? avatar = null;
        // An avatar image is created only when UriPolicy.ProfileImageUri yields a URI.
        var avatarUri = UriPolicy.ProfileImageUri(post.Author.AvatarUrl);
        if (avatarUri is not null)
            avatar = new BitmapImage(avatarUri);
        var hotCommentAuthor = "";
        var hotCommentText = "";
        // Only the first top comment is used: it must not be deleted and must give a non-empty
        // excerpt, which is wrapped in corner brackets; otherwise both hot-comment fields stay
        // empty and the card hides that row.
        if (post.TopComments is { Count: > 0 } comments
            && comments[0] is { DeletedAt: null } top)
        {
            var clip = BlockRenderer.CommentExcerpt(top, language);
            if (clip.Length > 0)
            {
                hotCommentAuthor = top.Author.Name;
                hotCommentText = $"「{clip}」";
            }
        }
        // L.T receives English, Chinese and Spanish phrasings of the comment and view counts.
        var metaCounts = L.T(
            $"{post.Counts.Comment} comments · {post.Counts.View} views",
            $"评论 {post.Counts.Comment} · 阅读 {post.Counts.View}",
            $"{post.Counts.Comment} comentarios · {post.Counts.View} vistas");
        // Kind is compared case-insensitively, so "Article" counts as well.
        var isArticle = string.Equals(post.Kind, "article", StringComparison.OrdinalIgnoreCase);
        // Tags drop blank entries and get exactly one leading '#', e.g. "##rust" becomes "#rust",
        // keeping at most five; a null list becomes empty. Like and bookmark state start from the
        // post's viewer flags.
        return new PostCardItem
        {
            Id = post.Id,
            Title = title,
            Excerpt = excerpt,
            AuthorName = post.Author.Name,
            AuthorHandle = rawHandle,
            AuthorHandleText = handleText,
            AuthorSnapshot = post.Author,
            AuthorAvatar = avatar,
            IsVerified = post.Author.Verified,
            VerificationTitle = post.Author.Verification,
            TimeText = Format.RelativeTime(post.CreatedAt, language),
            Pinned = post.Pinned,
            IsArticle = isArticle,
            KindLabel = isArticle ? L.T("Article", "长文", "Artículo") : "",
            Tags = post.Tags is null
                ? Array.Empty<string>()
                : post.Tags.Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => "#" + t.TrimStart('#'))
                    .Take(5)
                    .ToArray(),
            HotCommentAuthor = hotCommentAuthor,
            HotCommentText = hotCommentText,
            CommentCount = post.Counts.Comment,
            ViewCount = post.Counts.View,
            MetaCountsText = metaCounts,
            OpenLabel = L.Open,
            LikeCount = post.Counts.Like,
            Liked = post.Viewer.Like,
            Bookmarked = post.Viewer.Bookmark,
        };
    }
}
