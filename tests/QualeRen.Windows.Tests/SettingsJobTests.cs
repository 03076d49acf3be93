/*
 * Tests local settings that must survive a reload and account settings that go through the API
 * server started by StubServer, each on a freshly signed-up account. Local values are checked by
 * loading a second SettingsService. Account writes are read back, sometimes after a forced session
 * refresh or as a second account acting as visitor.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QualeRen.Api.Stub;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using QualeRen.Windows.ViewModels;
using Xunit;

namespace QualeRen.Windows.Tests;

public class SettingsJobTests
{
    [Fact]
    public async Task LanguageThemeLessonControlsAndSearchesAreReadBackAfterReload()
    {
        var settings = new SettingsService();
        await settings.LoadAsync();
        // Language and theme are restored in finally, since each SettingsService in this run loads
        // the same saved state.
        try
        {
            await settings.SetLanguageAsync("zh_TW");
            await settings.SetThemeAsync(AppearancePreference.Dark);
            // A MoveSpeed of 9 is read back as 3, while NaN is rejected with ArgumentException.
            await settings.SetLessonAsync(new LessonPreferences { MoveSpeed = 9 });
            // Searches are trimmed, deduplicated without regard to case and kept newest first with
            // the latest spelling, so the inputs cells, Atoms and CELLS end up as CELLS then
            // Atoms.
            await settings.RecordForumSearchAsync(" cells ");
            await settings.RecordForumSearchAsync("Atoms");
            await settings.RecordForumSearchAsync("CELLS");
            await Assert.ThrowsAsync<ArgumentException>(() => settings.SetLessonAsync(new LessonPreferences { MoveSpeed = double.NaN }));

            var reloaded = new SettingsService();
            await reloaded.LoadAsync();
            // zh_TW is stored as zh-hant, which still counts as Chinese.
            Assert.Equal(("zh-hant", true, AppearancePreference.Dark), (reloaded.Language, reloaded.IsChinese, reloaded.Theme));
            Assert.Equal(3, reloaded.Lesson.MoveSpeed);
            Assert.Equal(["CELLS", "Atoms"], reloaded.ForumSearchHistory);
        }
        finally
        {
            await settings.SetLanguageAsync("en");
            await settings.SetThemeAsync(AppearancePreference.System);
        }
    }

    [Fact]
    public async Task PrivacyLocaleFollowPrivacyAndPersonalizationWritesAreReflected()
    {
        var (services, _) = await StubServer.SignUpAsync("dan");
        var (visitor, _) = await StubServer.SignUpAsync("eve");
        var id = services.Auth.CurrentUser!.Id;

        // ES_mx is stored as es, and the changed profile is read after a forced session refresh.
        await services.Account.SetPrivacyAsync(id, true);
        await services.Account.SetLocaleAsync(id, "ES_mx", true);
        await services.Auth.RefreshAsync(force: true);
        var user = services.Auth.CurrentUser!;
        Assert.Equal((true, "es", true), (user.FriendSearchHidden, user.Locale, user.HideOtherLanguage));
        // With friend search hidden, the other account cannot find this user by @handle.
        Assert.Null(await visitor.Account.FindFriendAsync(visitor.Auth.CurrentUser!.Id, "@" + user.Handle));

        // With following hidden and followers shown, a visitor gets null following, Hidden set,
        // and the new account's follower count of 0.
        await services.Account.SetFollowPrivacyAsync(id, false, true);
        var privacy = (await services.Account.FollowsStateAsync(id)).Privacy;
        Assert.Equal((false, true), (privacy.ShowFollowing, privacy.ShowFollowers));
        var seen = await visitor.Account.ProfileFollowsAsync(id, "following");
        Assert.Equal((null, 0, true), (seen.Following, seen.Followers, seen.Hidden));

        // The personalization write returns the stored preferences, and an unknown curriculum
        // value throws ArgumentException.
        var preferences = (await services.Account.SetPersonalizationAsync(id, "curriculum", "western")).Preferences;
        Assert.Equal("western", preferences.Curriculum);
        Assert.Equal("western", (await services.Account.PersonalizationAsync(id)).Preferences.Curriculum);
        await Assert.ThrowsAsync<ArgumentException>(() => services.Account.SetPersonalizationAsync(id, "curriculum", "lunar"));
    }

    [Fact]
    public async Task EmailSubscriptionAndStemSurveysAreManaged()
    {
        var (services, _) = await StubServer.SignUpAsync("fox");
        var id = services.Auth.CurrentUser!.Id;
        // A new account starts subscribed to email.
        Assert.True((await services.Account.EmailSubscriptionAsync(id)).Subscribed);
        await services.Account.SetEmailSubscriptionAsync(id, false);
        Assert.False((await services.Account.EmailSubscriptionAsync(id)).Subscribed);

        // The survey is taken on the website; here it is already on record.
        lock (StubServer.Store) StubServer.Store.Find(id)!.Surveys.Add(new SurveyRecord("s1", 1_700_000_000_000, new JsonObject { ["version"] = 2 }));
        // A survey record keeps its JSON result, and deleting the same record a second time fails
        // with ApiException.
        var record = Assert.Single((await services.Account.StemSurveysAsync(id)).Records);
        Assert.Equal(2, record.Result.GetProperty("version").GetInt32());
        await services.Account.DeleteStemSurveyAsync(id, record.Id);
        Assert.Empty((await services.Account.StemSurveysAsync(id)).Records);
        await Assert.ThrowsAsync<ApiException>(() => services.Account.DeleteStemSurveyAsync(id, record.Id));
    }

    [Fact]
    public async Task TrackingProgressExportsImportsClearsAndABankedResetIsSpent()
    {
        var (services, _) = await StubServer.SignUpAsync("gil");
        var id = services.Auth.CurrentUser!.Id;
        // Stored progress with three answers counts as three used trial questions; clearing and
        // then importing the export restores that count, and a document with version 9 is
        // rejected.
        lock (StubServer.Store) StubServer.Store.Find(id)!.TrackingProgress = new JsonObject { ["answers"] = new JsonArray(1, 2, 3) };
        var export = await services.Account.ExportTrackingProgressAsync(id);
        Assert.Equal(3, (await services.Account.TrackingStateAsync(id))!.Trial!.QuestionsUsed);

        await services.Account.ClearTrackingProgressAsync(id);
        Assert.Equal(0, (await services.Account.TrackingStateAsync(id))!.Trial!.QuestionsUsed);
        await services.Account.ImportTrackingProgressAsync(id, export);
        Assert.Equal(3, (await services.Account.TrackingStateAsync(id))!.Trial!.QuestionsUsed);
        await Assert.ThrowsAsync<ApiException>(() => services.Account.ImportTrackingProgressAsync(id, JsonDocument.Parse("{\"version\":9}").RootElement));

        // The account starts with one banked reset, and spending it also brings the used questions
        // back to 0.
        Assert.Equal(1, (await services.Account.TrackingStateAsync(id))!.Trial!.BankedResets);
        await services.Account.ConsumeBankedResetAsync(id);
        var trial = (await services.Account.TrackingStateAsync(id))!.Trial!;
        Assert.Equal((0, 0), (trial.BankedResets, trial.QuestionsUsed));
    }

    [Fact]
    public async Task SignOutClearsTheSessionAndTheLearningSlot()
    {
        var (services, _) = await StubServer.SignUpAsync("hugo");
        // Signing up leaves an axiom_session cookie; signing out through the settings view model
        // removes it and clears the learning user, and the server then reports no session user.
        Assert.Contains(services.Api.SessionCookies(), cookie => cookie.Name == "axiom_session");
        await new SettingsViewModel(services).SignOutAsync();

        Assert.False(services.Auth.IsSignedIn);
        Assert.Null(services.Learning.UserId);
        Assert.DoesNotContain(services.Api.SessionCookies(), cookie => cookie.Name == "axiom_session");
        Assert.Null((await services.Api.GetAsync<SessionResponse>("api/auth/session"))!.User);
    }
}
