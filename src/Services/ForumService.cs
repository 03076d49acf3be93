/*
 * Wraps the forum HTTP endpoints. Each method builds a relative path and query string, sends it
 * through the injected ApiClient, and turns a null response into an empty object, an empty list,
 * null or false. Per-post calls first check that the id parses as a GUID and return early without
 * a request if not. Post and comment bodies are sent as one paragraph block holding the trimmed
 * text. The only state is the client, so the methods can be called in any order.
 */
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed class ForumService
{
    private readonly ApiClient _api;

    public ForumService(ApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// Accepts any form Guid.TryParse reads, with or without hyphens or braces; a null id returns
    /// false.
    /// </summary>
    public static bool IsPostId(string id)
    {
        return Guid.TryParse(id, out _);
    }

    public async Task<ForumFeedResponse> GetFeedAsync(
        string section,
        long? before,
        string authorId,
        int limit = 20,
        CancellationToken cancellationToken = default,
        string? feedMode = null,
        string? seed = null,
        string? tag = null)
    {
        // Limit is clamped to 1..50, so 0 becomes 1 and 200 becomes 50.
        var query = new List<string> { $"limit={Math.Clamp(limit, 1, 50)}" };
        // Discover needs feedMode "discover", no author filter and a non-empty seed. If any of
        // these fails, the normal feed is requested even though discover was asked for.
        bool useDiscover = feedMode == "discover" && string.IsNullOrEmpty(authorId) && !string.IsNullOrEmpty(seed);
        if (useDiscover)
        {
            query.Add("feed=discover");
            query.Add("seed=" + Uri.EscapeDataString(seed!));
            // In discover mode a cursor of 0 is still sent. The normal branch sends only positive
            // values, so before=0 gives "before=0" here but nothing below. A null cursor is
            // skipped in both branches.
            if (before is >= 0)
            {
                query.Add("before=" + before.Value.ToString());
            }
        }
        else if (before is > 0)
        {
            query.Add("before=" + before.Value.ToString());
        }

        if (!string.IsNullOrEmpty(section))
        {
            query.Add("section=" + Uri.EscapeDataString(section));
        }
        if (!string.IsNullOrEmpty(authorId))
        {
            query.Add("author=" + Uri.EscapeDataString(authorId));
        }
        if (!string.IsNullOrWhiteSpace(tag))
        {
            // A tag of "  #news " is sent as "news". TrimStart removes every leading hash, so
            // "##a" becomes "a". Whitespace-only tags are skipped.
            query.Add("tag=" + Uri.EscapeDataString(tag.Trim().TrimStart('#')));
        }

        // For example, limit 20 and section "art" with no other filters request
        // "api/forum/posts?limit=20&section=art".
        var response = await _api.GetAsync<ForumFeedResponse>("api/forum/posts?" + string.Join("&", query), cancellationToken);
        return response ?? new ForumFeedResponse();
    }

    public async Task<IReadOnlyList<PostDto>> SearchAsync(string query, int limit = 24, CancellationToken cancellationToken = default)
    {
        var normalized = (query ?? "").Trim();
        // A null query counts as empty. Anything shorter than two characters after trimming
        // returns an empty list without a request.
        if (normalized.Length < 2)
        {
            return [];
        }

        var response = await _api.GetAsync<ForumSearchResponse>(
            $"api/forum/search?q={Uri.EscapeDataString(normalized)}&limit={Math.Clamp(limit, 1, 50)}",
            cancellationToken);
        return response?.Posts ?? [];
    }

    public async Task<IReadOnlyList<TrendingPostDto>> GetTrendingAsync(int limit = 5, CancellationToken cancellationToken = default)
    {
        // Trending uses a narrower 1..10 clamp than the feed and search calls.
        var response = await _api.GetAsync<ForumTrendingResponse>(
            $"api/forum/trending?limit={Math.Clamp(limit, 1, 10)}",
            cancellationToken);
        return response?.Posts ?? [];
    }

    public async Task<ForumManagementResponse> GetManagementAsync(string accountId, CancellationToken cancellationToken = default)
    {
        var response = await _api.GetAsync<ForumManagementResponse>(
            "api/forum/management?accountId=" + Uri.EscapeDataString(accountId),
            cancellationToken);
        return response ?? new ForumManagementResponse();
    }

    public async Task<PostDto?> SetPostVisibilityAsync(string accountId, string postId, string visibility, CancellationToken cancellationToken = default)
    {
        // An invalid id, or a visibility other than the three listed values, returns null before
        // any request.
        if (!IsPostId(postId) || visibility is not ("public" or "friends" or "private"))
        {
            return null;
        }

        var response = await _api.PostAsync<PostResponse>(
            "api/forum/posts/" + postId + "/visibility",
            new { accountId, visibility },
            cancellationToken);
        return response?.Post;
    }

    public async Task<bool> DeletePostAsync(string accountId, string postId, CancellationToken cancellationToken = default)
    {
        if (!IsPostId(postId))
        {
            return false;
        }

        var response = await _api.DeleteAsync<PostDeleteResponse>(
            "api/forum/posts/" + postId + "?accountId=" + Uri.EscapeDataString(accountId),
            cancellationToken);
        // A null response, or an Ok that is not exactly true, yields false.
        return response?.Ok == true;
    }

    public async Task<PostDto?> GetPostAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!IsPostId(id))
        {
            return null;
        }

        var response = await _api.GetAsync<PostResponse>("api/forum/posts/" + id, cancellationToken);
        return response?.Post;
    }

    public async Task<int?> RecordViewAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!IsPostId(id))
        {
            return null;
        }

        // Only ApiException is caught, so a failed view count yields null; other exception types
        // still propagate to the caller.
        try
        {
            // No request body is sent; the path alone identifies the post.
            var o = await _api.PostAsync<ViewCountResponse>("api/forum/posts/" + id + "/view", null, cancellationToken);
            return o?.Views;
        }
        catch (ApiException)
        {
            return null;
        }
    }

    public async Task<PostDto?> CreatePostAsync(string section, string? title, string body, CancellationToken cancellationToken = default)
    {
        // The body must not be null, because PlainTextBlocks trims it.
        object[] blocks = PlainTextBlocks(body);
        var payload = new
        {
            section,
            type = "post",
            title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
            blocks,
            anonymous = false
        };

        var response = await _api.PostAsync<PostResponse>("api/forum/posts", payload, cancellationToken);
        return response?.Post;
    }

    public async Task<CommentDto?> CreateCommentAsync(string postId, string body, string? replyToId = null, CancellationToken cancellationToken = default)
    {
        if (!IsPostId(postId))
        {
            return null;
        }

        // replyToId is passed through as given; unlike postId, it is not checked as a GUID.
        object[] blocks = PlainTextBlocks(body);
        var response = await _api.PostAsync<CommentResponse>(
            "api/forum/posts/" + postId + "/comments",
            new { blocks, replyToId },
            cancellationToken
        );
        return response?.Comment;
    }

    public async Task<PostDto?> ToggleReactionAsync(string postId, string kind, bool active, CancellationToken cancellationToken = default)
    {
        // Only these three reaction kinds are sent; active says whether the reaction is set or
        // cleared.
        if (!IsPostId(postId) || kind is not ("like" or "bookmark" or "repost"))
        {
            return null;
        }

        var response = await _api.PostAsync<PostResponse>(
            "api/forum/posts/" + postId + "/reactions",
            new { kind, active },
            cancellationToken
        );
        return response?.Post;
    }

    /// <summary>
    /// Produces exactly one paragraph with a single text child, so line breaks inside the body stay
    /// within that one text node.
    /// </summary>
    private static object[] PlainTextBlocks(string body)
    {
        return
        [
            new
            {
                type = "paragraph",
                children = new object[] { new { type = "text", text = body.Trim() } }
            }
        ];
    }

    public async Task<IReadOnlyList<CommentDto>> GetCommentsAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!IsPostId(id))
        {
            return [];
        }

        // An invalid id returns an empty list without a request, the same as a null response.
        var response = await _api.GetAsync<CommentsResponse>("api/forum/posts/" + id + "/comments", cancellationToken);
        return response?.Comments ?? [];
    }
}
