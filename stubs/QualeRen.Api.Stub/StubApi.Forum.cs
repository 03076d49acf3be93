// Stand-in API server: the forum (feed, posts, comments, reactions, search, trending, management).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace QualeRen.Api.Stub;

public static partial class StubApi
{
    private static readonly string[] Sections = ["math", "physics", "chemistry", "biology", "informatics"];

    private static object PostJson(StubStore store, Post p, Account? viewer) => new
    {
        id = p.Id, section = p.Section, kind = p.Kind, type = p.Kind, title = p.Title, blocks = p.Blocks, excerpt = p.Text.Length > 140 ? p.Text[..140] : p.Text,
        author = AuthorJson(store.Find(p.AuthorId)),
        viewer = new { like = Reacted(p, "like", viewer), bookmark = Reacted(p, "bookmark", viewer), repost = Reacted(p, "repost", viewer) },
        counts = new { like = p.Reactions["like"].Count, comment = p.Comments.Count, view = p.Views, bookmark = p.Reactions["bookmark"].Count, repost = p.Reactions["repost"].Count },
        createdAt = p.CreatedAt, editedAt = (long?)null, pinned = p.Pinned, tags = p.Tags,
        topComments = p.Comments.Where(c => c.ParentId is null).OrderByDescending(c => c.CreatedAt).Take(1).Select(c => CommentJson(store, c))
    };

    private static bool Reacted(Post p, string kind, Account? viewer) => viewer is not null && p.Reactions[kind].Contains(viewer.Id);

    private static object CommentJson(StubStore store, Comment c)
        => new { id = c.Id, parentId = c.ParentId, createdAt = c.CreatedAt, deletedAt = (long?)null, author = AuthorJson(store.Find(c.AuthorId)), blocks = c.Blocks };

    /// <summary>
    /// The text of a block list: "text" values and the texts of "children".
    /// </summary>
    private static string PlainText(JsonNode? node) => node switch
    {
        JsonArray array => string.Join(" ", array.Select(PlainText).Where(t => t.Length > 0)),
        JsonObject obj when obj["text"] is JsonValue text => text.ToString(),
        JsonObject obj => PlainText(obj["children"]),
        _ => ""
    };

    private static Post FindPost(StubStore store, string id, Account? viewer)
        => store.Posts.FirstOrDefault(p => p.Id == id && Visible(store, p, viewer)) ?? throw new Fail(404, "This post is not available.");

    private static void MapForum(RouteGroupBuilder api, StubStore store)
    {
        Handle(api, "GET", "forum/posts", store, (context, _) =>
        {
            var viewer = CurrentOrNull(context, store);
            var limit = int.TryParse(Query(context, "limit"), out var l) ? Math.Clamp(l, 1, 50) : 20;
            var section = Query(context, "section");
            var author = Query(context, "author");
            var tag = Query(context, "tag");
            var posts = store.Posts.Where(p => Visible(store, p, viewer)
                && (section.Length == 0 || p.Section == section)
                && (author.Length == 0 || p.AuthorId == author)
                && (tag.Length == 0 || p.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))).ToList();
            long.TryParse(Query(context, "before"), out var before);
            List<Post> page;
            long? next;
            if (Query(context, "feed") == "discover" && Query(context, "seed") is { Length: > 0 } seed)
            {
                // Discover: a stable shuffle for the seed; the cursor is an offset into it.
                var order = posts.OrderBy(p => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed + p.Id)))).ToList();
                page = order.Skip((int)Math.Max(0, before)).Take(limit).ToList();
                next = before + page.Count < order.Count ? before + page.Count : null;
            }
            else
            {
                // Latest: newest first; the cursor is the sequence number to go below.
                var order = posts.Where(p => before <= 0 || p.Sequence < before).OrderByDescending(p => p.Sequence).ToList();
                page = order.Take(limit).ToList();
                next = order.Count > limit ? page[^1].Sequence : null;
            }
            return Results.Json(new
            {
                posts = page.Where(p => !p.Pinned).Select(p => PostJson(store, p, viewer)),
                pinned = before <= 0 ? posts.Where(p => p.Pinned).Select(p => PostJson(store, p, viewer)) : [],
                nextCursor = next
            });
        });
        Handle(api, "POST", "forum/posts", store, (context, body) =>
        {
            var user = User(context, store);
            var section = Str(body, "section") ?? "";
            if (!Sections.Contains(section)) throw new Fail(400, "Choose a section.");
            var text = PlainText(body["blocks"]).Trim();
            if (text.Length == 0) throw new Fail(400, "Write something first.");
            var post = new Post
            {
                Sequence = store.NextSequence(), AuthorId = user.Id, Section = section, Kind = Str(body, "type") == "article" ? "article" : "post",
                Title = Str(body, "title")?.Trim() is { Length: > 0 } title ? title : null, Blocks = body["blocks"]!.DeepClone(), Text = text,
                Tags = Regex.Matches(text, "#([\\p{L}\\p{N}_]{1,32})").Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                CreatedAt = StubStore.Now
            };
            store.Posts.Add(post);
            return Results.Json(new { post = PostJson(store, post, user) });
        });
        Handle(api, "GET", "forum/posts/{id}", store, (context, _) =>
        {
            var viewer = CurrentOrNull(context, store);
            var post = store.Posts.FirstOrDefault(p => p.Id == (string?)context.GetRouteValue("id") && Visible(store, p, viewer));
            return Results.Json(new { post = post is null ? null : PostJson(store, post, viewer) });
        });
        Handle(api, "DELETE", "forum/posts/{id}", store, (context, _) =>
        {
            var user = Owner(context, store, Query(context, "accountId"));
            return Results.Json(new { ok = store.Posts.RemoveAll(p => p.Id == (string?)context.GetRouteValue("id") && p.AuthorId == user.Id) > 0 });
        });
        Handle(api, "POST", "forum/posts/{id}/visibility", store, (context, body) =>
        {
            var user = Owner(context, store, Str(body, "accountId"));
            var post = FindPost(store, (string)context.GetRouteValue("id")!, user);
            if (post.AuthorId != user.Id) throw new Fail(403, "Only the author can change this post.");
            post.Visibility = Str(body, "visibility") is "public" or "friends" or "private" ? Str(body, "visibility")! : throw new Fail(400, "Unknown visibility.");
            return Results.Json(new { post = PostJson(store, post, user) });
        });
        Handle(api, "POST", "forum/posts/{id}/view", store, (context, _) =>
        {
            var post = FindPost(store, (string)context.GetRouteValue("id")!, CurrentOrNull(context, store));
            return Results.Json(new { views = ++post.Views });
        });
        Handle(api, "GET", "forum/posts/{id}/comments", store, (context, _) =>
        {
            var post = FindPost(store, (string)context.GetRouteValue("id")!, CurrentOrNull(context, store));
            return Results.Json(new { comments = post.Comments.OrderBy(c => c.CreatedAt).Select(c => CommentJson(store, c)) });
        });
        Handle(api, "POST", "forum/posts/{id}/comments", store, (context, body) =>
        {
            var user = User(context, store);
            var post = FindPost(store, (string)context.GetRouteValue("id")!, user);
            if (PlainText(body["blocks"]).Trim().Length == 0) throw new Fail(400, "Write a comment first.");
            var parent = Str(body, "replyToId");
            if (parent is not null && post.Comments.All(c => c.Id != parent)) throw new Fail(400, "That comment is gone.");
            var comment = new Comment { ParentId = parent, AuthorId = user.Id, Blocks = body["blocks"]!.DeepClone(), CreatedAt = StubStore.Now };
            post.Comments.Add(comment);
            if (post.AuthorId != user.Id && store.Find(post.AuthorId) is { } author) store.Notify(author, $"{user.Name} commented on your post: /forum/posts/{post.Id}");
            return Results.Json(new { comment = CommentJson(store, comment) });
        });
        Handle(api, "POST", "forum/posts/{id}/reactions", store, (context, body) =>
        {
            var user = User(context, store);
            var post = FindPost(store, (string)context.GetRouteValue("id")!, user);
            if (!post.Reactions.TryGetValue(Str(body, "kind") ?? "", out var set)) throw new Fail(400, "Unknown reaction.");
            if (Flag(body, "active") == true) set.Add(user.Id); else set.Remove(user.Id);
            return Results.Json(new { post = PostJson(store, post, user) });
        });
        Handle(api, "GET", "forum/search", store, (context, _) =>
        {
            var viewer = CurrentOrNull(context, store);
            var q = Query(context, "q").Trim();
            var limit = int.TryParse(Query(context, "limit"), out var l) ? Math.Clamp(l, 1, 50) : 24;
            if (q.Length < 2) return Results.Json(new { posts = Array.Empty<object>() });
            return Results.Json(new
            {
                posts = store.Posts.Where(p => Visible(store, p, viewer) && ((p.Title ?? "") + " " + p.Text).Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(p => p.Sequence).Take(limit).Select(p => PostJson(store, p, viewer))
            });
        });
        Handle(api, "GET", "forum/trending", store, (context, _) =>
        {
            var limit = int.TryParse(Query(context, "limit"), out var l) ? Math.Clamp(l, 1, 10) : 5;
            return Results.Json(new
            {
                posts = store.Posts.Where(p => p.Visibility == "public")
                    .OrderByDescending(p => p.Reactions["like"].Count * 3 + p.Comments.Count * 2 + p.Views).ThenByDescending(p => p.Sequence)
                    .Take(limit).Select(p => new { id = p.Id, title = p.Title, excerpt = p.Text })
            });
        });
        Handle(api, "GET", "forum/management", store, (context, _) =>
        {
            var user = Owner(context, store, Query(context, "accountId"));
            return Results.Json(new
            {
                posts = store.Posts.Where(p => p.AuthorId == user.Id).OrderByDescending(p => p.Sequence).Select(p => new
                {
                    id = p.Id, kind = p.Kind, visibility = p.Visibility, titles = new { en = p.Title ?? p.Text[..Math.Min(60, p.Text.Length)], zh = (string?)null },
                    languages = new[] { "en" }, createdAt = p.CreatedAt, counts = new { like = p.Reactions["like"].Count, comment = p.Comments.Count, view = p.Views },
                    pinned = p.Pinned, canAddLanguage = true
                })
            });
        });
    }
}
