/*
 * Shapes of the forum API's JSON replies, read through ApiClient's web JSON defaults so camelCase
 * names such as nextCursor map onto these properties. Feed, search and single-post replies share
 * PostDto, while trending and management replies use slimmer shapes of their own. Post and comment
 * bodies stay raw JsonElement block lists for a renderer to walk. Non-nullable members start with
 * empty defaults, so a field missing from a reply reads as empty, zero or false instead of null.
 */
using System.Text.Json;

namespace QualeRen.Windows.Models;

public sealed class ForumFeedResponse
{
    public List<PostDto> Posts { get; set; } = new();
    /// <summary>
    /// Pinned posts arrive in their own list, apart from the paged Posts.
    /// </summary>
    public List<PostDto> Pinned { get; set; } = new();
    /// <summary>
    /// Null when there is no further page.
    /// </summary>
    public long? NextCursor { get; set; }
}

public sealed class ForumSearchResponse
{
    /// <summary>
    /// Nullable, unlike the feed's list, so a reply without posts gives null and callers must
    /// check.
    /// </summary>
    public List<PostDto>? Posts { get; set; }
}

public sealed class ForumTrendingResponse
{
    public List<TrendingPostDto>? Posts { get; set; }
}

public sealed class TrendingPostDto
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Excerpt { get; set; }
}

public sealed class ForumManagementResponse
{
    public List<ManagementPostDto> Posts { get; set; } = new();
}

public sealed class ManagementPostDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// A reply without a kind reads as an ordinary post.
    /// </summary>
    public string Kind { get; set; } = "post";
    /// <summary>
    /// "public", "friends" or "private".
    /// </summary>
    public string Visibility { get; set; } = "public";
    public PublicationTitlesDto Titles { get; set; } = new();
    public List<string> Languages { get; set; } = new();
    public long CreatedAt { get; set; }
    public PostCountsDto Counts { get; set; } = new();
    public bool Pinned { get; set; }
    public bool CanAddLanguage { get; set; }
}

/// <summary>
/// Either language's title may be null when the publication has none in that language.
/// </summary>
public sealed class PublicationTitlesDto
{
    public string? En { get; set; }
    public string? Zh { get; set; }
}

public sealed class PostResponse
{
    public PostDto? Post { get; set; }
}

public sealed class PostDeleteResponse
{
    /// <summary>
    /// A reply that omits ok reads as false.
    /// </summary>
    public bool Ok { get; set; }
}

public sealed class ViewCountResponse
{
    public int Views { get; set; }
}

public sealed class CommentResponse
{
    public CommentDto? Comment { get; set; }
}

public sealed class CommentsResponse
{
    public List<CommentDto>? Comments { get; set; }
}

public sealed class PostDto
{
    public string Id { get; set; } = "";
    public string Section { get; set; } = "";
    /// <summary>
    /// "post" or "article".
    /// </summary>
    public string? Kind { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// The body as the block list the site writes: paragraphs of text children, headings, images,
    /// formulas and model references. BlockRenderer reads it.
    /// </summary>
    public JsonElement Blocks { get; set; }
    public AuthorDto Author { get; set; } = new();
    /// <summary>
    /// When a reply omits the viewer, every flag reads as false.
    /// </summary>
    public PostViewerDto Viewer { get; set; } = new();
    public PostCountsDto Counts { get; set; } = new();
    public long CreatedAt { get; set; }
    public long? EditedAt { get; set; }
    public bool Pinned { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Null when the reply carries no preview comments, which differs from an empty list.
    /// </summary>
    public List<CommentDto>? TopComments { get; set; }
}

/// <summary>
/// The signed-in reader's own reactions to a post.
/// </summary>
public sealed class PostViewerDto
{
    public bool Like { get; set; }
    public bool Bookmark { get; set; }
    public bool Repost { get; set; }
}

public sealed class PostCountsDto
{
    public int Like { get; set; }
    public int Comment { get; set; }
    public int View { get; set; }
    public int Bookmark { get; set; }
    public int Repost { get; set; }
}

public sealed class AuthorDto
{
    public string Id { get; set; } = "";
    public int Uid { get; set; }
    public string Name { get; set; } = "";
    public string? Handle { get; set; }
    public string? AvatarUrl { get; set; }
    public bool Verified { get; set; }
    public string? Verification { get; set; }
}

public sealed class CommentDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Null for a top-level comment.
    /// </summary>
    public string? ParentId { get; set; }
    public long CreatedAt { get; set; }
    public long? DeletedAt { get; set; }
    public AuthorDto Author { get; set; } = new();
    /// <summary>
    /// When a reply has no blocks field, this stays the default JsonElement, whose ValueKind is
    /// Undefined, so readers should check the kind before walking it.
    /// </summary>
    public JsonElement Blocks { get; set; }
}
