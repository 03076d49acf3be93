using System.Security.Cryptography;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class DmJobTests
{
    [Fact]
    public async Task KeysSyncedAtSignInLetTwoAccountsExchangeAndReadAMessage()
    {
        var (ann, _) = await StubServer.SignUpAsync("sam");
        var (bob, _) = await StubServer.SignUpAsync("tia");
        var annUser = ann.Auth.CurrentUser!;
        var bobUser = bob.Auth.CurrentUser!;
        await DmService.SyncAccountKeyWithPasswordAsync(ann.Api, annUser.Id, "correct horse");
        await DmService.SyncAccountKeyWithPasswordAsync(bob.Api, bobUser.Id, "correct horse");

        using var annDm = new DmService(ann.Api, ann.Auth, annUser.Id);
        await annDm.RefreshAsync();
        Assert.Equal("ready", annDm.Phase);
        await annDm.OpenAsync(bobUser.Handle!);
        Assert.True(annDm.CanSend);
        await annDm.SendAsync(new DmContent("hello bob"));

        using var bobDm = new DmService(bob.Api, bob.Auth, bobUser.Id);
        await bobDm.RefreshAsync();
        Assert.Equal(1, Assert.Single(bobDm.Conversations).Unread);
        await bobDm.OpenAsync(annUser.Handle!);
        var message = Assert.Single(bobDm.Thread!.Messages);
        Assert.Equal("hello bob", bobDm.Plain[message.Id].Text);
        Assert.Equal(annDm.Safety, bobDm.Safety);
        await bobDm.DisplayedAsync(bobDm.Thread.Messages);

        await annDm.OpenAsync(bobUser.Handle!);
        Assert.NotNull(Assert.Single(annDm.Thread!.Messages).ReadAt);
    }

    [Fact]
    public async Task APassphraseKeyUnlocksOnlyWithItsPassphrase()
    {
        var (services, _) = await StubServer.SignUpAsync("uma");
        var id = services.Auth.CurrentUser!.Id;
        using (var first = new DmService(services.Api, services.Auth, id))
        {
            await first.RefreshAsync();
            Assert.Equal("setup", first.Phase);
            await first.UnlockAsync("a long passphrase", remember: false);
            Assert.Equal("ready", first.Phase);
        }

        using var again = new DmService(services.Api, services.Auth, id);
        await again.RefreshAsync();
        Assert.Equal("locked", again.Phase);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => again.UnlockAsync("not the passphrase", remember: false));
        await again.UnlockAsync("a long passphrase", remember: false);
        Assert.Equal("ready", again.Phase);
    }
}
