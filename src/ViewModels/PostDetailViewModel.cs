/*
 * Backs a post detail screen: LoadAsync fetches a post, parses its body, records a view and loads
 * its comments, then tells bindings that the post-derived properties changed. Almost every display
 * property is computed from the single _post field on each read, so code that replaces or mutates
 * _post must call RaisePostProperties or RaiseReactionProperties afterwards. ToggleReactionAsync
 * swaps in the post the server returns. AddCommentAsync reloads the whole comment list, which
 * BuildComments flattens into a two-level thread.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;

namespace QualeRen.Windows.ViewModels
{
    public sealed partial class PostDetailViewModel : ObservableObject
    {
        private readonly AppServices _services;
        private bool _loading;
        private bool _hasError;
        private bool _postingComment;
        private PostDto? _post;
        private string _errorMessage = "";
        private string _commentError = "";

        public PostDetailViewModel(AppServices services)
        {
            _services = services;
            // L keeps the language read at construction, while Title, SectionLabel and TimeText
            // read the current setting on every get.
            L = new UiText(services.Settings.Language);
        }

        public UiText L { get; }
        public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
        public bool HasError { get => _hasError; private set => Set(ref _hasError, value); }
        public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
        public string CommentError { get => _commentError; private set => Set(ref _commentError, value); }
        public bool PostingComment { get => _postingComment; private set => Set(ref _postingComment, value); }
        public PostDto? Post => _post;
        public bool NotFound { get; private set; }
        public bool IsSignedIn => _services.Auth.IsSignedIn;
        public bool IsLiked => _post?.Viewer.Like ?? false;
        public bool IsBookmarked => _post?.Viewer.Bookmark ?? false;
        public bool IsReposted => _post?.Viewer.Repost ?? false;
        /// <summary>
        /// With no post only the bare label is shown; otherwise it is the state-dependent label
        /// plus the count, e.g. liked with 12 likes gives L.Liked followed by " · 12".
        /// </summary>
        public string LikeText => _post is null ? L.Like : $"{(IsLiked ? L.Liked : L.Like)} · {_post.Counts.Like}";
        public string SaveText => _post is null ? L.SavePost : $"{(IsBookmarked ? L.SavedPost : L.SavePost)} · {_post.Counts.Bookmark}";
        public string RepostText => _post is null ? L.Repost : $"{(IsReposted ? L.Reposted : L.Repost)} · {_post.Counts.Repost}";
        public string Title => _post is null ? "" : BlockRenderer.Title(_post, _services.Settings.Language);
        public string SectionLabel => _post is null ? "" : SectionCatalog.Label(_post.Section, _services.Settings.Language);
        public Brush SectionBrush => Brushes.FromHex(SectionCatalog.ColorOf(_post?.Section));
        public string AuthorName => _post?.Author.Name ?? "";
        public string AuthorInitials => Format.Initials(_post?.Author.Name);
        /// <summary>
        /// Drops the handle part when it is null or empty; the null-forgiving access is reached
        /// only when a handle exists, which implies a post.
        /// </summary>
        public string AuthorLine => string.IsNullOrEmpty(_post?.Author.Handle)
            ? AuthorName : $"{AuthorName} · @{_post!.Author.Handle}";
        public string TimeText => Format.RelativeTime(_post?.CreatedAt ?? 0, _services.Settings.Language);
        /// <summary>
        /// A null, zero or negative EditedAt leaves the text empty.
        /// </summary>
        public string EditedText => _post?.EditedAt is > 0
            ? L.T("edited", "已编辑", "editado") : "";
        public string CountsText => _post is null ? "" : L.T(
            $"{_post.Counts.Like} likes · {_post.Counts.Comment} comments · {_post.Counts.View} views",
            $"赞 {_post.Counts.Like} · 评论 {_post.Counts.Comment} · 阅读 {_post.Counts.View}",
            $"{_post.Counts.Like} me gusta · {_post.Counts.Comment} comentarios · {_post.Counts.View} vistas");
        public List<BlockItem> BodyBlocks { get; private set; } = [];
        public ObservableCollection<CommentItem> Comments { get; } = [];

        /// <summary>
        /// Requests the opposite of the viewer's current state for kind, so an unrecognised kind is
        /// treated as off and asks for true. Returns false without a post, when signed out, when
        /// the service returns null or when the call throws; only a successful call replaces _post
        /// and refreshes the reaction bindings.
        /// </summary>
        public async Task<bool> ToggleReactionAsync(string kind, CancellationToken cancellationToken = default)
        {
            if (_post is null || !IsSignedIn)
                return false;
            var current = kind switch
            {
                "like" => _post.Viewer.Like,
                "bookmark" => _post.Viewer.Bookmark,
                "repost" => _post.Viewer.Repost,
                _ => false,
            };
            try
            {
                var updated = await _services.Forum.ToggleReactionAsync(_post.Id, kind, !current, cancellationToken);
                if (updated is null) return false;
                _post = updated;
                RaiseReactionProperties();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> AddCommentAsync(string body, CancellationToken cancellationToken = default)
        {
            // Clears any earlier error before validating so a previous message does not linger on
            // a new attempt.
            CommentError = "";
            if (_post is null) return false;
            if (!IsSignedIn)
            {
                CommentError = L.SignInToComment;
                return false;
            }
            if (string.IsNullOrWhiteSpace(body))
            {
                CommentError = L.CommentEmptyError;
                return false;
            }
            PostingComment = true;
            try
            {
                // The null argument posts a top-level comment; the list is then fetched again
                // rather than patched locally, and CommentsTitle is raised by hand because it
                // reads Comments.Count.
                await _services.Forum.CreateCommentAsync(_post.Id, body, null, cancellationToken);
                var comments = await _services.Forum.GetCommentsAsync(_post.Id, cancellationToken);
                BuildComments(comments);
                OnPropertyChanged(nameof(CommentsTitle));
                return true;
            }
            catch (ApiException ex)
            {
                // Service errors surface their own message; any other exception falls back to the
                // generic localized text.
                CommentError = ex.Message;
                return false;
            }
            catch (Exception)
            {
                CommentError = L.CommentError;
                return false;
            }
            finally
            {
                // Runs on success and failure alike so the posting flag cannot stay on.
                PostingComment = false;
            }
        }

        public async Task LoadAsync(string id, CancellationToken cancellationToken = default)
        {
            // Resets the error state first so a retry starts clean; IsLoading is cleared in
            // finally on every path, including the not-found return.
            IsLoading = true;
            HasError = false;
            NotFound = false;
            ErrorMessage = "";
            try
            {
                var post = await _services.Forum.GetPostAsync(id, cancellationToken);
                // A null post is reported as not found without loading comments or raising the
                // post properties.
                if (post is null)
                {
                    HasError = true;
                    NotFound = true;
                    ErrorMessage = L.PostNotFound;
                    return;
                }
                _post = post;
                BodyBlocks = BlockRenderer.ParsePost(post, _services.Settings.Language);
                // The returned view count is written into the post before the properties are
                // raised, so CountsText shows it; a null result keeps the fetched count.
                var viewCount = await _services.Forum.RecordViewAsync(id, cancellationToken);
                if (viewCount is not null)
                    post.Counts.View = viewCount.Value;
                var comments = await _services.Forum.GetCommentsAsync(id, cancellationToken);
                BuildComments(comments);
                // Raised last, after comments are built, so CommentsTitle reflects the new count.
                RaisePostProperties();
            }
            catch (ApiException ex)
            {
                HasError = true;
                ErrorMessage = ex.Message;
            }
            catch (Exception)
            {
                HasError = true;
                ErrorMessage = L.PostErrorBody;
            }
            finally
            {
                IsLoading = false;
            }
        }

        public string SignInHint => L.SignIn;
        public string CommentsTitle => $"{L.CommentsTitle} · {Comments.Count}";

        /// <summary>
        /// Flattens comments into thread order: roots sorted by CreatedAt, each followed by every
        /// reply in its thread, sorted by CreatedAt at depth 1 whatever the nesting. E.g. root A, B
        /// replying to A and C replying to B give A(0), B(1), C(1). Duplicate ids make ToDictionary
        /// throw, which the callers' catch blocks turn into an error message.
        /// </summary>
        private void BuildComments(IReadOnlyList<CommentDto> comments)
        {
            Comments.Clear();
            var byId = comments.ToDictionary(comment => comment.Id, StringComparer.Ordinal);
            var roots = comments.Where(comment => comment.ParentId is null).OrderBy(comment => comment.CreatedAt).ToList();
            var replies = comments
                .Where(comment => comment.ParentId is not null)
                .GroupBy(comment => RootId(comment, byId), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.OrderBy(comment => comment.CreatedAt).ToList(), StringComparer.Ordinal);
            foreach (var root in roots)
            {
                Comments.Add(ToItem(root, byId, 0));
                if (replies.TryGetValue(root.Id, out var children))
                    foreach (var reply in children) Comments.Add(ToItem(reply, byId, 1));
            }
            // Replies whose walk stopped at a comment that is not a root are appended after all
            // threads. E.g. D whose parent X is not in the list groups under D itself and lands at
            // the end.
            foreach (var pair in replies.Where(pair => roots.All(root => root.Id != pair.Key)))
                foreach (var reply in pair.Value) Comments.Add(ToItem(reply, byId, 1));
        }

        /// <summary>
        /// Depth comes from the caller; a deleted comment keeps its author and time but shows the
        /// deleted placeholder instead of its blocks.
        /// </summary>
        private CommentItem ToItem(CommentDto comment, IReadOnlyDictionary<string, CommentDto> byId, int depth)
        {
            var language = _services.Settings.Language;
            var deleted = comment.DeletedAt is not null;
            // A reply names the comment it answers when that comment is loaded.
            var replyTo = comment.ParentId is not null && byId.TryGetValue(comment.ParentId, out var parent) ? L.ReplyTo(parent.Author.Name) : "";
            return new CommentItem
            {
                Id = comment.Id,
                AuthorName = comment.Author.Name,
                Initials = Format.Initials(comment.Author.Name),
                TimeText = Format.RelativeTime(comment.CreatedAt, language),
                Body = deleted ? L.DeletedComment : BlockRenderer.PlainText(comment.Blocks),
                Depth = depth,
                ReplyToLabel = replyTo,
                Deleted = deleted
            };
        }

        /// <summary>
        /// Follows ParentId links for at most eight hops and returns the last comment reached,
        /// stopping early at a parent that is not loaded. The hop limit also ends the walk if links
        /// form a cycle; deeper chains group under an intermediate comment, which BuildComments
        /// then places in the trailing section.
        /// </summary>
        private static string RootId(CommentDto comment, IReadOnlyDictionary<string, CommentDto> byId)
        {
            var current = comment;
            var guard = 0;
            while (current.ParentId is not null && guard++ < 8 && byId.TryGetValue(current.ParentId, out var parent))
                current = parent;
            return current.Id;
        }

        /// <summary>
        /// Needed because these properties have no backing fields and compute from _post;
        /// CountsText is raised again inside RaiseReactionProperties.
        /// </summary>
        private void RaisePostProperties()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(SectionLabel));
            OnPropertyChanged(nameof(SectionBrush));
            OnPropertyChanged(nameof(AuthorName));
            OnPropertyChanged(nameof(AuthorInitials));
            OnPropertyChanged(nameof(AuthorLine));
            OnPropertyChanged(nameof(TimeText));
            OnPropertyChanged(nameof(EditedText));
            OnPropertyChanged(nameof(CountsText));
            OnPropertyChanged(nameof(CommentsTitle));
            RaiseReactionProperties();
        }

        /// <summary>
        /// Includes CountsText because a reaction can change the like count it shows.
        /// </summary>
        private void RaiseReactionProperties()
        {
            OnPropertyChanged(nameof(CountsText));
            OnPropertyChanged(nameof(IsLiked));
            OnPropertyChanged(nameof(IsBookmarked));
            OnPropertyChanged(nameof(IsReposted));
            OnPropertyChanged(nameof(LikeText));
            OnPropertyChanged(nameof(SaveText));
            OnPropertyChanged(nameof(RepostText));
        }
    }
}
