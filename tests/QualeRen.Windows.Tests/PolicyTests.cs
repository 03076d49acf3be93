/*
 * Tests the URL policies for client pages. NativeDocumentPolicy covers reading and writing posts,
 * NativeTrackingPolicy covers the tracking page, and UriPolicy covers lessons, locales, external
 * links and media. Location builds the address to load. Decide takes a URL, two account ids and,
 * for documents, the expected post, and maps the URL to an action. It returns Blocked when the
 * host, the accounts, the post or the path do not fit.
 */
using QualeRen.Windows.Helpers;
using Xunit;

namespace QualeRen.Windows.Tests;

public class NativeDocumentPolicyTests
{
    /// <summary>
    /// A fixed post id lets Location output and Decide results be compared with exact strings.
    /// </summary>
    private const string Post = "0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void ReaderLoadsItsOwnPostAndRoutesItsCommands()
    {
        var reader = NativeDocumentPolicy.Location("u1", "zh", "dark", Post);
        // For zh the locale becomes a path prefix, while the post id goes into the query after
        // accountId and nativeTheme.
        Assert.Equal($"https://qualeren.com/zh/client/read?accountId=u1&nativeTheme=dark&post={Post}", reader.ToString());

        // The reader's own address is a Document, and the close and edit sub-paths map to their
        // actions; edit also returns the post id from the query.
        Assert.Equal(DocumentAction.Document, NativeDocumentPolicy.Decide(reader, "u1", "u1", Post).Action);
        Assert.Equal(DocumentAction.Close, NativeDocumentPolicy.Decide(new Uri("https://qualeren.com/client/read/close?accountId=u1"), "u1", "u1", Post).Action);
        var edit = NativeDocumentPolicy.Decide(new Uri($"https://qualeren.com/client/read/edit?accountId=u1&post={Post}"), "u1", "u1", Post);
        Assert.Equal((DocumentAction.Edit, Post), (edit.Action, edit.PostId));
        // A reader address for any post other than the expected one is Blocked.
        var other = NativeDocumentPolicy.Location("u1", "zh", "dark", Guid.NewGuid().ToString("D"));
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.Decide(other, "u1", "u1", Post).Action);
    }

    [Fact]
    public void WriterPublishesOrClosesAndAnonymousCannotWrite()
    {
        // Writing uses /client/write with a kind parameter and no post, and en adds no locale
        // prefix.
        var writer = NativeDocumentPolicy.Location("u1", "en", "light", kind: "article");
        Assert.Equal("https://qualeren.com/client/write?accountId=u1&nativeTheme=light&kind=article", writer.ToString());
        Assert.Equal(DocumentAction.Document, NativeDocumentPolicy.Decide(writer, "u1", "u1", null).Action);
        // The done sub-path returns Published with the new post id from the query, and cancel
        // closes the writer.
        var done = NativeDocumentPolicy.Decide(new Uri($"https://qualeren.com/client/write/done?accountId=u1&post={Post}"), "u1", "u1", null);
        Assert.Equal((DocumentAction.Published, Post), (done.Action, done.PostId));
        Assert.Equal(DocumentAction.Close, NativeDocumentPolicy.Decide(new Uri("https://qualeren.com/client/write/cancel?accountId=u1"), "u1", "u1", null).Action);

        // The anonymous account gets no edit location, and Decide blocks its writer page.
        Assert.Throws<ArgumentException>(() => NativeDocumentPolicy.Location("anonymous", "en", "light", Post, edit: true));
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.Decide(new Uri("https://qualeren.com/client/write?accountId=anonymous"), "anonymous", null, null).Action);
    }

    [Fact]
    public void ForeignHostsOtherAccountsAndEncodedPathsAreBlocked()
    {
        // A foreign host, a second account that differs from the one in the URL, and a path with a
        // percent-encoded letter are each Blocked, so an encoded path is not taken as its decoded
        // form.
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.Decide(new Uri($"https://evil.example/client/read?accountId=u1&post={Post}"), "u1", "u1", Post).Action);
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.Decide(new Uri($"https://qualeren.com/client/read?accountId=u1&post={Post}"), "u1", "u2", Post).Action);
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.Decide(new Uri($"https://qualeren.com/client/rea%64?accountId=u1&post={Post}"), "u1", "u1", Post).Action);
    }

    [Fact]
    public void OpenedLinksRouteToLessonsProfilesPostsOrTheBrowser()
    {
        // Open escapes a target into the url parameter of the reader's open sub-path and decides
        // it as the reader for u1 would.
        DocumentDecision Open(string url) => NativeDocumentPolicy.Decide(
            new Uri($"https://qualeren.com/client/read/open?accountId=u1&url={Uri.EscapeDataString(url)}"), "u1", "u1", Post);

        // A site lesson becomes Lesson with its id despite the locale prefix; a /u/ name such as
        // ana or ana-b becomes Profile, but one with & or ! falls through to External.
        var lesson = Open("https://qualeren.com/zh/vis/animal_cell");
        Assert.Equal((DocumentAction.Lesson, "animal_cell"), (lesson.Action, lesson.LessonId));
        var profile = Open("https://qualeren.com/u/ana");
        Assert.Equal((DocumentAction.Profile, "ana"), (profile.Action, profile.AccountId));
        var hyphenated = Open("https://qualeren.com/u/ana-b");
        Assert.Equal((DocumentAction.Profile, "ana-b"), (hyphenated.Action, hyphenated.AccountId));
        Assert.Equal(DocumentAction.External, Open("https://qualeren.com/u/a&b!").Action);
        // A forum post address maps to Post, and a foreign https link is External while plain http
        // is Blocked.
        Assert.Equal(DocumentAction.Post, Open($"https://qualeren.com/forum/posts/{Post}").Action);
        Assert.Equal(DocumentAction.External, Open("https://example.org/paper").Action);
        Assert.Equal(DocumentAction.Blocked, Open("http://example.org/paper").Action);
        // A mailto address carrying an encoded line break and a Bcc header is Blocked by
        // ExternalNavigation.
        Assert.Equal(DocumentAction.Blocked, NativeDocumentPolicy.ExternalNavigation(new Uri("mailto:a%0d%0aBcc:x@y.z")).Action);
    }
}

public class NativeTrackingPolicyTests
{
    [Fact]
    public void TrackingSurfaceLoadsClosesExportsAndRoutesLessons()
    {
        // Location appends the route to /client/tracking and passes the locale as a query value
        // rather than a path prefix.
        var location = NativeTrackingPolicy.Location("u1", "es", "dark", "/lesson/animal_cell");
        Assert.Equal("https://qualeren.com/client/tracking/lesson/animal_cell?accountId=u1&locale=es&nativeTheme=dark", location.ToString());
        Assert.Equal(TrackingAction.Tracking, NativeTrackingPolicy.Decide(location, "u1", "u1").Action);
        Assert.Equal(TrackingAction.Close, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/client/tracking/close?accountId=u1"), "u1", "u1").Action);
        // The progress export under /api is Export, a bare /vis/ link is Lesson with its model id,
        // and any other https site is External.
        Assert.Equal(TrackingAction.Export, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/api/tracking/progress/export?accountId=u1"), "u1", "u1").Action);
        var lesson = NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/vis/animal_cell"), "u1", "u1");
        Assert.Equal((TrackingAction.Lesson, "animal_cell"), (lesson.Action, lesson.ModelId));
        Assert.Equal(TrackingAction.External, NativeTrackingPolicy.Decide(new Uri("https://example.org/"), "u1", "u1").Action);
    }

    [Fact]
    public void WrongAccountsExtraParametersAndBadPathsAreBlocked()
    {
        // A second account that differs, a repeated accountId, an extra query parameter, or a path
        // that only begins with tracking each blocks the page.
        Assert.Equal(TrackingAction.Blocked, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/client/tracking?accountId=u1"), "u1", "u2").Action);
        Assert.Equal(TrackingAction.Blocked, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/client/tracking?accountId=u1&accountId=u1"), "u1", "u1").Action);
        Assert.Equal(TrackingAction.Blocked, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/api/tracking/progress/export?accountId=u1&x=1"), "u1", "u1").Action);
        Assert.Equal(TrackingAction.Blocked, NativeTrackingPolicy.Decide(new Uri("https://qualeren.com/client/trackingX?accountId=u1"), "u1", "u1").Action);
        // Anonymous gets no tracking location.
        Assert.Throws<ArgumentException>(() => NativeTrackingPolicy.Location("anonymous", "en", "light"));
        // WebsitePath strips the locale and the tracking prefix from a site address, and returns
        // null for an encoded dot segment.
        Assert.Equal("/lesson/a1", NativeTrackingPolicy.WebsitePath(new Uri("https://qualeren.com/zh/tracking/lesson/a1")));
        Assert.Null(NativeTrackingPolicy.WebsitePath(new Uri("https://qualeren.com/tracking/%2e%2e/x")));
    }
}

public class UriPolicyTests
{
    [Fact]
    public void LessonAddressesRoundTripAndSectionPagesAreNoLessons()
    {
        // The preferences JSON is escaped into the clientPreferences query, and the id
        // lab_chemistry maps to /lab/chemistry, with no prefix for en.
        Assert.Equal("https://qualeren.com/zh/vis/animal_cell?clientPreferences=%7B%7D", UriPolicy.LessonUri("animal_cell", "zh", "{}").AbsoluteUri);
        Assert.Equal("https://qualeren.com/lab/chemistry", UriPolicy.LessonUri("lab_chemistry", "en", null).ToString());
        // ExtractLessonId reverses LessonUri and turns /lab/chemistry back into lab_chemistry
        // under any locale prefix.
        Assert.Equal("animal_cell", UriPolicy.ExtractLessonId(UriPolicy.LessonUri("animal_cell", "es", null)));
        Assert.Equal("lab_chemistry", UriPolicy.ExtractLessonId(new Uri("https://qualeren.com/es/lab/chemistry")));
        // A section name such as math is no lesson id, a host that only starts with the site's
        // name is not the site, and a path-like id makes LessonUri throw.
        Assert.False(UriPolicy.IsLessonId("math"));
        Assert.False(UriPolicy.IsAllowedLessonNavigation(new Uri("https://qualeren.com/vis/math")));
        Assert.False(UriPolicy.IsAllowedLessonNavigation(new Uri("https://qualeren.com.evil.example/vis/animal_cell")));
        Assert.Throws<ArgumentException>(() => UriPolicy.LessonUri("../x", "en", null));
    }

    [Fact]
    public void LocalePrefixesLoginAndExternalLinks()
    {
        // en-US gets no prefix, and zh_TW is normalized to the zh-hant prefix.
        Assert.Equal("", UriPolicy.LocalePrefix("en-US"));
        Assert.Equal("/zh-hant", UriPolicy.LocalePrefix("zh_TW"));
        // Login is recognized only on the site's host, and an external link with user info or a
        // javascript scheme is refused.
        Assert.True(UriPolicy.IsLoginPath(new Uri("https://qualeren.com/zh/login")));
        Assert.False(UriPolicy.IsLoginPath(new Uri("https://example.org/login")));
        Assert.True(UriPolicy.IsSafeExternal(new Uri("https://example.org/a")));
        Assert.False(UriPolicy.IsSafeExternal(new Uri("https://user@example.org/a")));
        Assert.False(UriPolicy.IsSafeExternal(new Uri("javascript:alert(1)")));
    }

    [Fact]
    public void ProfileImagesAndMediaResolveAgainstTheApiOrigin()
    {
        // MediaUri puts a GUID in the last path segment, and ProfileImageUri resolves that path
        // back to the same address; a non-GUID, an http address or blank input gives null.
        var id = Guid.NewGuid().ToString("D");
        var media = UriPolicy.MediaUri(id)!;
        Assert.EndsWith("/" + id, media.AbsolutePath);
        Assert.Equal(media, UriPolicy.ProfileImageUri(media.AbsolutePath));
        Assert.Null(UriPolicy.MediaUri("not-a-guid"));
        Assert.Null(UriPolicy.ProfileImageUri("http://example.org/a.png"));
        Assert.Null(UriPolicy.ProfileImageUri(" "));
    }
}
