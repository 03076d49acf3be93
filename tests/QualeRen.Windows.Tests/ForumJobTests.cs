/*
 * Drives the forum service and ForumViewModel against the stub server: posting, cursor-paged and
 * seeded feeds, tag filters, search, trending, comments, reactions, view counts, visibility and
 * deletion. Each test signs up its own accounts. Posts written by one account are read back
 * through another account's services to check per-viewer state.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using QualeRen.Windows.ViewModels;
using Xunit;

namespace QualeRen.Windows.Tests;

public class ForumJobTests
{
    [Fact]
    public async Task ANewPostReachesTheFeedSearchAndTrending()
    {
        var (services, _) = await StubServer.SignUpAsync("fay");
        // The random suffix makes the word unique in the shared store, so search returns exactly
        // this post.
        var word = "quasar" + Guid.NewGuid().ToString("N")[..8];
        // The #astro in the body becomes a tag on the created post.
        var post = await services.Forum.CreatePostAsync("physics", "On " + word, $"Light from a {word} #astro");
        Assert.NotNull(post);
        Assert.Equal("On " + word, BlockRenderer.Title(post!, "en"));
        Assert.Contains("astro", post.Tags!);

        var feed = await services.Forum.GetFeedAsync("physics", null, "");
        Assert.Contains(feed.Posts, p => p.Id == post.Id);
        // An empty space with tag "#astro" searches across spaces. The tag is given with its hash
        // here and without it to FilterByTagAsync below.
        var tagged = await services.Forum.GetFeedAsync("", null, "", tag: "#astro");
        Assert.Contains(tagged.Posts, p => p.Id == post.Id);
        Assert.Equal(post.Id, Assert.Single(await services.Forum.SearchAsync(word)).Id);
        // A one-letter query returns nothing, even though the word contains that letter.
        Assert.Empty(await services.Forum.SearchAsync("q"));
        await services.Forum.ToggleReactionAsync(post.Id, "like", true);
        Assert.Contains(await services.Forum.GetTrendingAsync(10), t => t.Id == post.Id);

        var forum = new ForumViewModel(services);
        // The load is started but not awaited before the tag filter runs. After both finish, the
        // view model must hold only the tagged post.
        var loading = forum.LoadAsync(refresh: true);
        await forum.FilterByTagAsync("astro");
        await loading;
        Assert.Equal(post.Id, Assert.Single(forum.Posts).Id);
    }

    [Fact]
    public async Task FeedPagesFollowTheCursorInLatestAndDiscoverOrder()
    {
        var (services, _) = await StubServer.SignUpAsync("gus");
        var author = services.Auth.CurrentUser!.Id;
        var ids = new List<string>();
        for (var i = 0; i < 5; i++) ids.Add((await services.Forum.CreatePostAsync("math", null, "Post " + i))!.Id);

        // Filtering by author with limit 3 pages the five posts newest first: three, then two, and
        // NextCursor is null on the last page.
        var first = await services.Forum.GetFeedAsync("", null, author, limit: 3);
        var second = await services.Forum.GetFeedAsync("", first.NextCursor, author, limit: 3);
        Assert.Equal(ids.AsEnumerable().Reverse(), first.Posts.Concat(second.Posts).Select(p => p.Id));
        Assert.Null(second.NextCursor);

        var seed = Guid.NewGuid().ToString();
        // Discover mode with the same seed and a cursor of 0 returns the same order twice.
        var discover = await services.Forum.GetFeedAsync("math", 0, "", limit: 50, feedMode: "discover", seed: seed);
        var again = await services.Forum.GetFeedAsync("math", 0, "", limit: 50, feedMode: "discover", seed: seed);
        Assert.Equal(discover.Posts.Select(p => p.Id), again.Posts.Select(p => p.Id));
    }

    [Fact]
    public async Task CommentsAndReactionsAreRecordedForTheReader()
    {
        var (author, _) = await StubServer.SignUpAsync("hal");
        var (reader, _) = await StubServer.SignUpAsync("ivy");
        var post = (await author.Forum.CreatePostAsync("biology", "Cells", "Membranes"))!;

        var comment = await reader.Forum.CreateCommentAsync(post.Id, "Nice diagram");
        Assert.Equal("Nice diagram", BlockRenderer.CommentExcerpt(comment!, "en"));
        // The like shows in the returned post's Viewer and Counts. An unsupported reaction such as
        // "cheer" returns null.
        var liked = await reader.Forum.ToggleReactionAsync(post.Id, "like", true);
        Assert.True(liked!.Viewer.Like);
        Assert.Equal(1, liked.Counts.Like);
        Assert.Null(await reader.Forum.ToggleReactionAsync(post.Id, "cheer", true));

        // The author's read shows Viewer.Like false while the counts include the reader's like and
        // comment, so viewer flags are per account.
        var read = (await author.Forum.GetPostAsync(post.Id))!;
        Assert.False(read.Viewer.Like);
        Assert.Equal((1, 1), (read.Counts.Like, read.Counts.Comment));
        Assert.Equal(comment!.Id, Assert.Single(await author.Forum.GetCommentsAsync(post.Id)).Id);
        // RecordViewAsync returns the count after recording, which is 1 for the first view.
        Assert.Equal(1, await reader.Forum.RecordViewAsync(post.Id));
    }

    [Fact]
    public async Task TheAuthorManagesVisibilityAndDeletesAPost()
    {
        var (author, _) = await StubServer.SignUpAsync("jo");
        var (other, _) = await StubServer.SignUpAsync("kim");
        var id = author.Auth.CurrentUser!.Id;
        var post = (await author.Forum.CreatePostAsync("chemistry", "Bonds", "Covalent"))!;

        Assert.Equal(post.Id, Assert.Single((await author.Forum.GetManagementAsync(id)).Posts).Id);
        // A private post reads as null for another account but is still visible to its author.
        await author.Forum.SetPostVisibilityAsync(id, post.Id, "private");
        Assert.Null(await other.Forum.GetPostAsync(post.Id));
        Assert.NotNull(await author.Forum.GetPostAsync(post.Id));

        // DeletePostAsync returns false for a non-author and for an id that is not a GUID, and
        // true for the author's own post.
        Assert.False(await other.Forum.DeletePostAsync(other.Auth.CurrentUser!.Id, post.Id));
        Assert.True(await author.Forum.DeletePostAsync(id, post.Id));
        Assert.Empty((await author.Forum.GetManagementAsync(id)).Posts);
        Assert.False(await author.Forum.DeletePostAsync(id, "not-a-guid"));
    }
}
