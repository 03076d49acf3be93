/*
 * Exercises the account features end to end against the in-process stub server: the model catalog,
 * profile editing with an avatar upload, follows and friend requests, device management,
 * notification summaries and a refused write. Each test signs up its own accounts through
 * StubServer.SignUpAsync. That call returns a signed-in AppServices and the account's email. The
 * test then drives calls through that object's Auth, Account, Api and Forum members, and reads
 * mailed codes back from the stub.
 */
using System.Net;
using System.Text;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class AccountJobTests
{
    [Fact]
    public async Task CatalogListsTheServedModelsInTheSettingsLanguage()
    {
        // A fresh AppServices with no sign-in lists the catalog. The animal_cell model must be
        // both open to guests and ready, and at least one served model must be only planned.
        var services = await AppServices.CreateAsync();
        var models = await services.Catalog.GetModelsAsync(force: true);
        // Assert.Single with a predicate fails if the id is missing or appears twice.
        var cell = Assert.Single(models, m => m.Id == "animal_cell");
        Assert.True(CatalogService.IsOpenForGuest(cell) && CatalogService.IsReady(cell));
        Assert.Contains(models, CatalogService.IsPlanned);
        Assert.NotEmpty(services.Catalog.GetTracks());
    }

    [Fact]
    public async Task ProfileSavesFieldsAndAnUploadedAvatar()
    {
        var (services, _) = await StubServer.SignUpAsync("lou");
        var id = services.Auth.CurrentUser!.Id;
        // The bytes start with the PNG signature byte and are later fetched back and compared byte
        // for byte.
        var image = Encoding.ASCII.GetBytes("\x89PNG this stands in for image bytes");
        var media = await services.Account.UploadImageAsync(id, image, "image/png");
        // The same declared image/png type with an eight-byte zero buffer is refused with
        // ArgumentException, so the content matters and not only the declared type.
        await Assert.ThrowsAsync<ArgumentException>(() => services.Account.UploadImageAsync(id, new byte[8], "image/png"));

        var baseline = await services.Account.ProfileAsync(id);
        // ProfileChanges.Between compares the loaded profile with the draft and the extra fields
        // and keeps only what differs. Here that is the name, birth date, region and
        // avatarMediaId.
        var changes = ProfileChanges.Between(baseline, new ProfileDraft("Lou Reed", baseline.Handle!, "2001-02-03", "", "Lyon", "", 50, 50),
            new Dictionary<string, object?> { ["avatarMediaId"] = media.Id });
        var saved = await services.Account.SaveProfileAsync(id, changes);
        Assert.Equal(("Lou Reed", "Lyon", "2001-02-03"), (saved.Name, saved.Region, saved.BirthDate));

        // The saved AvatarUrl goes through UriPolicy.ProfileImageUri and is fetched with a plain
        // HttpClient, which shows the stored image is the uploaded one.
        using var http = new HttpClient();
        Assert.Equal(image, await http.GetByteArrayAsync(UriPolicy.ProfileImageUri(saved.AvatarUrl)));
        // Diffing the saved profile against the same draft gives no changes, so the comparison is
        // stable once saved.
        Assert.Empty(ProfileChanges.Between(saved, new ProfileDraft("Lou Reed", saved.Handle!, "2001-02-03", "", "Lyon", "", 50, 50),
            new Dictionary<string, object?> { ["avatarMediaId"] = media.Id }));
    }

    [Fact]
    public async Task FollowAFriendRequestAcceptedAndTheFriendDeleted()
    {
        // Only the first account's email is kept, because its delete code is read back later.
        var (ann, annEmail) = await StubServer.SignUpAsync("mia");
        var (bob, _) = await StubServer.SignUpAsync("ned");
        var annId = ann.Auth.CurrentUser!.Id;
        var bobId = bob.Auth.CurrentUser!.Id;
        var bobHandle = bob.Auth.CurrentUser.Handle!;

        // Following needs no acceptance. The returned state lists bob at once, and bob's follower
        // count becomes 1.
        var state = await ann.Account.SetFollowingAsync(annId, bobId, true);
        Assert.Contains(bobId, state.Following);
        Assert.Equal(1, (await ann.Account.ProfileFollowsAsync(bobId)).Followers);

        // FindFriendAsync takes a handle with a leading @ here and, further down, the card's Uid
        // as text; both find the same account.
        var card = await ann.Account.FindFriendAsync(annId, "@" + bobHandle);
        Assert.Equal("none", card!.Relation);
        // RequestFriendAsync takes a handle. The request appears on bob's side as incoming and
        // carries the RequestId that RespondFriendAsync needs.
        await ann.Account.RequestFriendAsync(annId, bobHandle);
        var incoming = Assert.Single((await bob.Account.FriendsAsync(bobId)).Incoming);
        Assert.Equal("incoming", incoming.Relation);
        await bob.Account.RespondFriendAsync(bobId, incoming.RequestId!, true);
        Assert.Equal(annId, Assert.Single((await bob.Account.FriendsAsync(bobId)).Friends).Id);
        Assert.Equal("friends", (await ann.Account.FindFriendAsync(annId, card.Uid.ToString()))!.Relation);

        // A deleted account leaves its friend and the person it asked with working lists.
        var (cyd, _) = await StubServer.SignUpAsync("cyd");
        // The pending request to cyd checks that deletion also clears outgoing requests, not only
        // friendships and follows.
        await ann.Account.RequestFriendAsync(annId, cyd.Auth.CurrentUser!.Handle!);
        // Deletion takes two steps. A code is mailed first, read back through StubServer.Code
        // under the "delete" purpose, and then spent by ConfirmDeleteAccountAsync.
        await ann.Account.SendDeleteAccountCodeAsync(annId);
        await ann.Account.ConfirmDeleteAccountAsync(annId, StubServer.Code(annEmail, "delete")!);
        Assert.Empty((await bob.Account.FriendsAsync(bobId)).Friends);
        Assert.Empty((await cyd.Account.FriendsAsync(cyd.Auth.CurrentUser.Id)).Incoming);
        Assert.Equal(0, (await bob.Account.ProfileFollowsAsync(bobId)).Followers);
    }

    [Fact]
    public async Task DevicesAreListedRenamedAndRemoved()
    {
        var (services, email) = await StubServer.SignUpAsync("ola");
        var id = services.Auth.CurrentUser!.Id;
        var other = await AppServices.CreateAsync();
        // A second AppServices signing in with the same email counts as a new device. The first
        // login leaves the axiom_device cookie, and the second login supplies the code mailed for
        // that cookie, so the account ends with two devices.
        await other.Auth.LoginAsync(email, "correct horse");
        var cookie = other.Api.SessionCookies().Single(c => c.Name == "axiom_device").Value;
        await other.Auth.LoginAsync(email, "correct horse", StubServer.Code(email, "device|" + cookie));

        var devices = await services.Account.DevicesAsync(id);
        Assert.Equal(2, devices.Devices.Count);
        // devices.Current marks the caller's own device, whose user agent carries the
        // QualeRenWindows tag.
        Assert.Contains("QualeRenWindows", devices.Devices.Single(d => d.Id == devices.Current).UserAgent);
        var otherDevice = devices.Devices.Single(d => d.Id != devices.Current);
        // The name is sent with surrounding spaces and read back trimmed as "Laptop".
        await services.Account.RenameDeviceAsync(id, otherDevice.Id, "  Laptop ");
        Assert.Equal("Laptop", (await services.Account.DevicesAsync(id)).Devices.Single(d => d.Id == otherDevice.Id).Name);

        await services.Account.RemoveDeviceAsync(id, otherDevice.Id);
        Assert.Single((await services.Account.DevicesAsync(id)).Devices);
        // The removed device's session has ended.
        await Assert.ThrowsAsync<ApiException>(() => other.Api.GetAsync<FriendsResponse>("api/friends"));
        Assert.False(other.Auth.IsSignedIn);
    }

    [Fact]
    public async Task ANotificationSummaryAlertsOnANewSystemMessageOnly()
    {
        var (author, _) = await StubServer.SignUpAsync("pam");
        var (reader, _) = await StubServer.SignUpAsync("quin");
        var id = author.Auth.CurrentUser!.Id;
        // Reset binds the tracker to the account. The first summary after a reset yields (false,
        // false) even though one system message is already unread, so an existing backlog raises
        // no alert.
        var tracker = new NotificationTracker();
        tracker.Reset(id);
        var summary = await author.Api.GetAsync<NotificationSummaryDto>("api/account/notifications");
        Assert.Equal((id, 1), (summary!.AccountId, summary.System.Unread));
        Assert.Equal((false, false), tracker.Observe(summary));

        // Another account's comment on the author's post creates a new system message. Observe
        // then raises only its first flag.
        var post = (await author.Forum.CreatePostAsync("math", null, "Proof sketch"))!;
        await reader.Forum.CreateCommentAsync(post.Id, "A gap in step 2");
        summary = await author.Api.GetAsync<NotificationSummaryDto>("api/account/notifications");
        Assert.Equal((true, false), tracker.Observe(summary!));
    }

    [Fact]
    public async Task AWriteTheServerDoesNotConfirmIsRefused()
    {
        var (services, _) = await StubServer.SignUpAsync("rex");
        var id = services.Auth.CurrentUser!.Id;
        // The first call succeeds. The client reports the repeat, which the server does not
        // confirm, as ApiException with status BadGateway.
        await services.Account.ConsumeBankedResetAsync(id);
        var error = await Assert.ThrowsAsync<ApiException>(() => services.Account.ConsumeBankedResetAsync(id));
        Assert.Equal(HttpStatusCode.BadGateway, error.StatusCode);
        // An unknown request id is turned into the same kind of exception, carrying this fixed
        // message text.
        error = await Assert.ThrowsAsync<ApiException>(() => services.Account.RespondFriendAsync(id, "no-such-request", true));
        Assert.Equal("The server did not confirm this change.", error.Message);
    }
}
