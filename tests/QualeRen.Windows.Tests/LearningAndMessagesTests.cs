/*
 * Tests learning-progress sync, the system message list and three view models against the stub
 * server. Learning records are held per user and queued to the server. SwitchUserAsync picks whose
 * records are loaded, with null meaning the guest, while PendingCount and HasSyncError report the
 * queue. The view model tests build LoginViewModel, MessagesViewModel and MeViewModel on an
 * AppServices and check what they expose.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Services;
using QualeRen.Windows.ViewModels;
using Xunit;

namespace QualeRen.Windows.Tests;

public class LearningAndMessagesTests
{
    [Fact]
    public async Task ProgressSyncsToTheServerAndIsFoundAfterSwitchingBack()
    {
        var (services, _) = await StubServer.SignUpAsync("vic");
        var id = services.Auth.CurrentUser!.Id;
        await services.Learning.SetOpenedAsync("animal_cell");
        await services.Learning.SetCompletedAsync("animal_cell", true);
        await services.Learning.SetBookmarkedAsync("derivative_curve", true);
        // With the server accepting every change, nothing is left pending and no sync error is
        // set.
        Assert.Equal((0, false), (services.Learning.PendingCount, services.Learning.HasSyncError));

        // Switching to the guest hides the account's records, and switching back reloads them.
        await services.Learning.SwitchUserAsync(null);
        Assert.Null(services.Learning.Find("animal_cell"));
        await services.Learning.SwitchUserAsync(id);
        Assert.True(services.Learning.Find("animal_cell")!.Completed);

        // Another device of the account gets the records from the server.
        var elsewhere = await AppServices.CreateAsync();
        await elsewhere.Auth.LoginAsync(services.Auth.CurrentUser.Email, "correct horse");
        var cookie = elsewhere.Api.SessionCookies().Single(c => c.Name == "axiom_device").Value;
        await elsewhere.Auth.LoginAsync(services.Auth.CurrentUser.Email, "correct horse", StubServer.Code(services.Auth.CurrentUser.Email, "device|" + cookie));
        await elsewhere.Learning.SwitchUserAsync(id);
        Assert.True(elsewhere.Learning.Find("derivative_curve")!.Bookmarked);
        Assert.True(elsewhere.Learning.Find("animal_cell")!.Completed);
    }

    [Fact]
    public async Task GuestRecordsComeOverAfterSignInAndARefusedChangeStaysQueued()
    {
        var guest = await AppServices.CreateAsync();
        // Clearing first keeps guest data from other tests out of the count. Guest changes are not
        // queued for the server.
        await guest.Learning.SwitchUserAsync(null);
        await guest.Learning.ClearRecordsAsync();
        await guest.Learning.SetBookmarkedAsync("animal_cell", true);
        Assert.Equal(0, guest.Learning.PendingCount);

        var (services, _) = await StubServer.SignUpAsync("wen");
        // The guest record is offered to the next account. ImportGuestAsync moves it over, returns
        // 1 and leaves no guest records.
        Assert.True(services.Learning.HasGuestRecords());
        Assert.Equal(1, await services.Learning.ImportGuestAsync());
        Assert.False(services.Learning.HasGuestRecords());
        Assert.True(services.Learning.Find("animal_cell")!.Bookmarked);
        var id = services.Auth.CurrentUser!.Id;
        // The stub's stored account confirms the record reached the server.
        lock (StubServer.Store) Assert.True(StubServer.Store.Find(id)!.Learning.ContainsKey("animal_cell"));

        // A change the server refuses stays queued, with a sync error, and blocks the ones after it.
        await services.Learning.SetCompletedAsync("Not A Lesson", true);
        await services.Learning.SetCompletedAsync("derivative_curve", true);
        // The valid change waits behind the refused one, so both stay pending. The local record
        // already shows it completed.
        Assert.Equal((2, true), (services.Learning.PendingCount, services.Learning.HasSyncError));
        Assert.True(services.Learning.Find("derivative_curve")!.Completed);
    }

    [Fact]
    public async Task ExportedRecordsImportIntoAnotherAccountAndForeignFilesAreRefused()
    {
        var (first, _) = await StubServer.SignUpAsync("xia");
        await first.Learning.SetCompletedAsync("animal_cell", true);
        var json = first.Learning.ExportJson();

        var (second, _) = await StubServer.SignUpAsync("yan");
        Assert.Equal(1, await second.Learning.ImportJsonAsync(json));
        Assert.True(second.Learning.Find("animal_cell")!.Completed);
        // A file with another version number and text that is not JSON are both refused with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => second.Learning.ImportJsonAsync("{\"version\":2,\"records\":[]}"));
        await Assert.ThrowsAsync<InvalidDataException>(() => second.Learning.ImportJsonAsync("not json"));

        // After clearing, a reload from the server does not bring the completion back.
        await second.Learning.ClearRecordsAsync();
        Assert.Empty(second.Learning.Records);
        await second.Learning.SwitchUserAsync(second.Auth.CurrentUser!.Id);
        Assert.False(second.Learning.Find("animal_cell")?.Completed ?? false);
    }

    [Fact]
    public async Task SystemMessagesPageByCursorAndMarkAllReadClearsTheCount()
    {
        var (services, _) = await StubServer.SignUpAsync("zed");
        var postId = (await services.Forum.CreatePostAsync("math", null, "Limits"))!.Id;
        var (reader, _) = await StubServer.SignUpAsync("amy");
        // Each of the 21 comments adds a message for the author. With the one message a new
        // account already has, that makes 22 unread.
        for (var i = 0; i < 21; i++) await reader.Forum.CreateCommentAsync(postId, "Comment " + i);

        var messages = new MessagesViewModel(services);
        // The first page holds 20 messages, and HasMore signals the rest, which LoadMoreAsync
        // appends.
        await messages.LoadAsync();
        Assert.Equal((20, 22, true), (messages.Messages.Count, messages.Unread, messages.HasMore));
        // The first listed message links to the post, and NativeDocumentPolicy routes that link as
        // a Post action.
        Assert.Equal(DocumentAction.Post, NativeDocumentPolicy.RouteTarget(messages.Messages[0].PrimaryLink).Action);
        await messages.LoadMoreAsync();
        Assert.Equal((22, false), (messages.Messages.Count, messages.HasMore));

        // MarkAllReadAsync returns true when it cleared something and false when nothing was
        // unread. The shared services.Messages count also drops to zero.
        Assert.True(await messages.MarkAllReadAsync());
        Assert.Equal((0, 0), (messages.Unread, services.Messages.Unread));
        Assert.False(await messages.MarkAllReadAsync());
    }

    [Fact]
    public async Task LoginViewModelSignsInAndSyncsTheMessageKey()
    {
        var (services, email) = await StubServer.SignUpAsync("bea");
        await services.Auth.LogoutAsync();
        var login = new LoginViewModel(services);

        // A failed sign-in returns null and sets Error to the localized LoginFailed text.
        Assert.Null(await login.SignInAsync(email, "wrong password"));
        Assert.Equal(login.L.LoginFailed, login.Error);
        Assert.Equal(LoginOutcome.NewDevice, (await login.SignInAsync(email, "correct horse"))!.Outcome);
        var cookie = services.Api.SessionCookies().Single(c => c.Name == "axiom_device").Value;
        Assert.Equal(LoginOutcome.SignedIn, (await login.SignInAsync(email, "correct horse", StubServer.Code(email, "device|" + cookie)))!.Outcome);

        // Signing in through the view model also syncs the message key, so a DmService starts in
        // "ready".
        using var dm = new DmService(services.Api, services.Auth, services.Auth.CurrentUser!.Id);
        await dm.RefreshAsync();
        Assert.Equal("ready", dm.Phase);
    }

    [Fact]
    public async Task MeViewModelSortsRecordsIntoItsTabs()
    {
        var (services, _) = await StubServer.SignUpAsync("cy");
        await services.Learning.SetOpenedAsync("animal_cell");
        await services.Learning.SetCompletedAsync("derivative_curve", true);
        await services.Learning.SetBookmarkedAsync("derivative_curve", true);
        var me = new MeViewModel(services);
        await me.RefreshAsync();

        // The opened record counts as recent, and the completed, bookmarked one counts as both
        // saved and completed. The default tab lists the recent item under its catalog title.
        Assert.Equal((true, 1, 1, 1), (me.IsSignedIn, me.RecentCount, me.SavedCount, me.CompletedCount));
        Assert.Equal("Animal cell", Assert.Single(me.ActiveItems).Title);
        me.SelectLibraryTab("completed");
        Assert.Equal("derivative_curve", Assert.Single(me.ActiveItems).ModelId);
        // An unknown tab name is ignored, and the previous tab stays selected.
        me.SelectLibraryTab("bogus");
        Assert.Equal("completed", me.LibraryTab);
    }
}
