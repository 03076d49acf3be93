/*
 * Runs direct messaging through DmService against the stub server: key setup and unlock, send and
 * read, edits and withdrawals, read receipts, blocking and a peer's key reset. Each DmService is
 * built from one account's Api, Auth and id. RefreshAsync loads it and sets Phase to "setup",
 * "locked" or "ready", and OpenAsync must point it at a peer before sending or reading. Services
 * are disposed through using.
 */
using System.Security.Cryptography;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class DmJobTests
{
    /// <summary>
    /// Signs up two accounts and syncs each message key with the account password. A DmService for
    /// either account then starts in "ready" without a passphrase.
    /// </summary>
    private static async Task<(AppServices, UserDto, AppServices, UserDto)> TwoWithKeysSyncedAtSignInAsync(string first, string second)
    {
        var (ann, _) = await StubServer.SignUpAsync(first);
        var (bob, _) = await StubServer.SignUpAsync(second);
        await DmService.SyncAccountKeyWithPasswordAsync(ann.Api, ann.Auth.CurrentUser!.Id, "correct horse");
        await DmService.SyncAccountKeyWithPasswordAsync(bob.Api, bob.Auth.CurrentUser!.Id, "correct horse");
        return (ann, ann.Auth.CurrentUser, bob, bob.Auth.CurrentUser);
    }

    [Fact]
    public async Task KeysSyncedAtSignInLetTwoAccountsExchangeAndReadAMessage()
    {
        var (ann, annUser, bob, bobUser) = await TwoWithKeysSyncedAtSignInAsync("sam", "tia");

        using var annDm = new DmService(ann.Api, ann.Auth, annUser.Id);
        await annDm.RefreshAsync();
        Assert.Equal("ready", annDm.Phase);
        await annDm.OpenAsync(bobUser.Handle!);
        Assert.True(annDm.CanSend);
        await annDm.SendAsync(new DmContent("hello bob"));

        using var bobDm = new DmService(bob.Api, bob.Auth, bobUser.Id);
        await bobDm.RefreshAsync();
        // Bob's list shows one conversation with one unread message before he opens it.
        Assert.Equal(1, Assert.Single(bobDm.Conversations).Unread);
        await bobDm.OpenAsync(annUser.Handle!);
        var message = Assert.Single(bobDm.Thread!.Messages);
        // Plain maps each message id to its decrypted content.
        Assert.Equal("hello bob", bobDm.Plain[message.Id].Text);
        Assert.Equal(annDm.Safety, bobDm.Safety);
        // DisplayedAsync marks the shown messages read, and Ann sees this as a ReadAt time once
        // she reopens the thread.
        await bobDm.DisplayedAsync(bobDm.Thread.Messages);

        await annDm.OpenAsync(bobUser.Handle!);
        Assert.NotNull(Assert.Single(annDm.Thread!.Messages).ReadAt);
        // Decode returns this particular input unchanged as the Text.
        Assert.Equal("\x01[1]\nhi", DmContent.Decode("\x01[1]\nhi").Text);
    }

    [Fact]
    public async Task ThePeerSeesEditsAndWithdrawalsWhileABlockOrAChangedKeyStopsSending()
    {
        var (ann, annUser, bob, bobUser) = await TwoWithKeysSyncedAtSignInAsync("vic", "wes");
        using var annDm = new DmService(ann.Api, ann.Auth, annUser.Id);
        await annDm.RefreshAsync();
        await annDm.OpenAsync(bobUser.Handle!);
        await annDm.SendAsync(new DmContent("first"));
        await annDm.SendAsync(new DmContent("second"));
        var (first, second) = (annDm.Thread!.Messages[0], annDm.Thread.Messages[1]);
        // Passing editing: first replaces that message's content, and the new content also quotes
        // second as a reply.
        await annDm.SendAsync(new DmContent("first, corrected", new DmReply(second.Id, "second")), editing: first);
        // The withdrawn message keeps its entry with WithdrawnAt set, but the peer gets no
        // decrypted content for it.
        await annDm.WithdrawAsync(second);

        using var bobDm = new DmService(bob.Api, bob.Auth, bobUser.Id);
        await bobDm.RefreshAsync();
        await bobDm.OpenAsync(annUser.Handle!);
        Assert.Equal(("first, corrected", second.Id), (bobDm.Plain[first.Id].Text, bobDm.Plain[first.Id].Reply!.Id));
        Assert.NotNull(bobDm.Thread!.Messages.Single(m => m.Id == first.Id).EditedAt);
        Assert.NotNull(bobDm.Thread.Messages.Single(m => m.Id == second.Id).WithdrawnAt);
        Assert.False(bobDm.Plain.ContainsKey(second.Id));

        // A block stops sending both ways until it is lifted.
        await bobDm.PreferenceAsync("block", true);
        await annDm.OpenAsync(bobUser.Handle!);
        // Once Ann reopens the thread, the block stops both sides, and sending anyway throws
        // InvalidOperationException.
        Assert.False(bobDm.CanSend || annDm.CanSend);
        await Assert.ThrowsAsync<InvalidOperationException>(() => annDm.SendAsync(new DmContent("hello?")));
        await bobDm.PreferenceAsync("block", false);

        // A new key on Bob's side warns Ann, who sends again only once she accepts it.
        await bobDm.ResetKeyAsync("a new long passphrase", remember: false);
        // Bob's new key makes Ann's reopen set KeyChanged and block sending until AcceptChangedKey
        // is called.
        await annDm.OpenAsync(bobUser.Handle!);
        Assert.True(annDm.KeyChanged);
        Assert.False(annDm.CanSend);
        annDm.AcceptChangedKey();
        await annDm.SendAsync(new DmContent("to your new key"));
        await bobDm.OpenAsync(annUser.Handle!);
        Assert.Equal("to your new key", bobDm.Plain[bobDm.Thread!.Messages[^1].Id].Text);
        // After the reset Bob cannot read what was sent to his old key, so first has no plain
        // entry.
        Assert.False(bobDm.Plain.ContainsKey(first.Id));
    }

    [Fact]
    public async Task APassphraseKeyUnlocksOnlyWithItsPassphrase()
    {
        var (services, _) = await StubServer.SignUpAsync("uma");
        var id = services.Auth.CurrentUser!.Id;
        using (var first = new DmService(services.Api, services.Auth, id))
        {
            await first.RefreshAsync();
            // An account with no synced key starts in "setup". UnlockAsync with a passphrase
            // creates the key and reaches "ready".
            Assert.Equal("setup", first.Phase);
            await first.UnlockAsync("a long passphrase", remember: false);
            Assert.Equal("ready", first.Phase);
        }

        // A new service for the same account finds the key locked, since it was not remembered. A
        // wrong passphrase throws, and the correct one still unlocks it afterwards.
        using var again = new DmService(services.Api, services.Auth, id);
        await again.RefreshAsync();
        Assert.Equal("locked", again.Phase);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => again.UnlockAsync("not the passphrase", remember: false));
        await again.UnlockAsync("a long passphrase", remember: false);
        Assert.Equal("ready", again.Phase);
    }
}
