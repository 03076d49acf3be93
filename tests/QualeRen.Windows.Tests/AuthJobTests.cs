/*
 * Covers the sign-in flows: password registration, sign-in with a mailed device code, the Google
 * browser-approval poll, a session ended on the server, and a password change. Accounts come from
 * StubServer.SignUpAsync and mailed codes from StubServer.Code. One test changes the shared
 * StubServer.Store under its lock and restores it in a finally block.
 */
using System.Net;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class AuthJobTests
{
    [Fact]
    public async Task RegisterSignOutAndSignInAgainWithTheMailedDeviceCode()
    {
        // The account made by SignUpAsync signs in with "correct horse", which the later steps
        // reuse.
        var (services, email) = await StubServer.SignUpAsync("ana");
        Assert.Equal(email, services.Auth.CurrentUser!.Email);

        // Signing out clears the session cookies, device cookie included, so the next sign-in is
        // a new device.
        await services.Auth.LogoutAsync();
        Assert.False(services.Auth.IsSignedIn);
        // A wrong password fails with Unauthorized and leaves the app signed out.
        var error = await Assert.ThrowsAsync<ApiException>(() => services.Auth.LoginAsync(email, "wrong password"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);

        // A correct password on an unknown device does not sign in. The outcome is NewDevice, Sent
        // reports that a code was mailed, and IsSignedIn stays false until the code is given.
        var first = await services.Auth.LoginAsync(email, "correct horse");
        Assert.Equal((LoginOutcome.NewDevice, true), (first.Outcome, first.Sent));
        Assert.False(services.Auth.IsSignedIn);
        // A malformed code is refused with ApiException.
        await Assert.ThrowsAsync<ApiException>(() => services.Auth.LoginAsync(email, "correct horse", "000000x"));

        // The code is looked up by "device|" plus the device cookie the first attempt left in the
        // jar, so that cookie must survive between the two calls.
        var second = await services.Auth.LoginAsync(email, "correct horse", StubServer.Code(email, "device|" + DeviceCookie(services)));
        Assert.Equal(LoginOutcome.SignedIn, second.Outcome);
        Assert.Equal(email, services.Auth.CurrentUser!.Email);
    }

    [Fact]
    public async Task GoogleSignInIsReadyOnceTheBrowserApproves()
    {
        var (_, email) = await StubServer.SignUpAsync("cai");
        var services = await AppServices.CreateAsync();
        // StartGoogleAsync returns the request id, verifier, code and BrowserUri. Polling before
        // approval reports Pending.
        var request = await services.Auth.StartGoogleAsync();
        Assert.Equal(GooglePollState.Pending, await services.Auth.PollGoogleAsync(request));

        using var browser = new HttpClient();
        // The test acts as the browser and posts the request id and email to the BrowserUri path
        // without its query.
        var approval = await browser.PostAsync(request.BrowserUri.GetLeftPart(UriPartial.Path),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["request"] = request.Request, ["email"] = email }));
        approval.EnsureSuccessStatusCode();

        // After approval the poll reports Ready and signs the app in as that email, with no
        // device-code step.
        Assert.Equal(GooglePollState.Ready, await services.Auth.PollGoogleAsync(request));
        Assert.Equal(email, services.Auth.CurrentUser!.Email);
    }

    [Fact]
    public async Task AnExpiredGoogleRequestEndsThePoll()
    {
        var services = await AppServices.CreateAsync();
        // A negative GoogleLifetime makes every new request born expired. The lock guards the
        // store the stub shares, and the finally block sets the lifetime back to ten minutes for
        // later tests.
        lock (StubServer.Store) StubServer.Store.GoogleLifetime = TimeSpan.FromMinutes(-1);
        try
        {
            var request = await services.Auth.StartGoogleAsync();
            // The client's own clock check is skipped so the server's answer decides.
            var undated = new GoogleSignInRequest { Request = request.Request, Verifier = request.Verifier, Code = request.Code, BrowserUri = request.BrowserUri };
            Assert.Equal(GooglePollState.Expired, await services.Auth.PollGoogleAsync(undated));
            Assert.Equal(GooglePollState.Expired, await services.Auth.PollGoogleAsync(request));
        }
        finally
        {
            lock (StubServer.Store) StubServer.Store.GoogleLifetime = TimeSpan.FromMinutes(10);
        }
    }

    [Fact]
    public async Task AnEndedSessionSignsTheAppOut()
    {
        var (services, _) = await StubServer.SignUpAsync("dee");
        var accountId = services.Auth.CurrentUser!.Id;
        // Removing every stub session of the account ends it on the server while the client still
        // holds its cookie.
        lock (StubServer.Store)
            foreach (var token in StubServer.Store.Sessions.Where(s => s.Value.AccountId == accountId).Select(s => s.Key).ToList())
                StubServer.Store.Sessions.Remove(token);

        // The next call gets Unauthorized, and the client signs itself out in response.
        var error = await Assert.ThrowsAsync<ApiException>(() => services.Api.GetAsync<FriendsResponse>("api/friends"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.False(services.Auth.IsSignedIn);
    }

    [Fact]
    public async Task PasswordChangeTakesTheNewPasswordAndAWrongCurrentOneKeepsTheSession()
    {
        var (services, email) = await StubServer.SignUpAsync("eli");
        var id = services.Auth.CurrentUser!.Id;

        // A wrong current password throws but leaves the session signed in.
        await Assert.ThrowsAsync<ApiException>(() => services.Account.ChangePasswordAsync(id, "not it", "new password 1", null));
        Assert.True(services.Auth.IsSignedIn);

        await services.Account.ChangePasswordAsync(id, "correct horse", "new password 1", null);
        await services.Auth.LogoutAsync();
        await Assert.ThrowsAsync<ApiException>(() => services.Auth.LoginAsync(email, "correct horse"));
        // The old password now fails. The new one yields NewDevice because logout cleared the
        // device cookie.
        Assert.Equal(LoginOutcome.NewDevice, (await services.Auth.LoginAsync(email, "new password 1")).Outcome);
    }

    /// <summary>
    /// Single throws if the axiom_device cookie is missing or present more than once.
    /// </summary>
    private static string DeviceCookie(AppServices services)
        => services.Api.SessionCookies().Single(cookie => cookie.Name == "axiom_device").Value;
}
