/*
 * Checks NotificationTracker, which reports a pair of alert flags for the summaries of the account
 * passed to Reset.
 */
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class NotificationTrackerTests
{
    /// <summary>
    /// The direct channel is identical on every call, so only the system channel can change between
    /// observations.
    /// </summary>
    private static NotificationSummaryDto Summary(string account, long systemAt, string systemId, int directUnread = 0) => new()
    {
        AccountId = account,
        System = new NotificationChannelDto { Unread = 1, LatestAt = systemAt, LatestId = systemId },
        Direct = new NotificationChannelDto { Unread = directUnread, LatestAt = directUnread > 0 ? 50 : null, LatestId = "d" },
    };

    [Fact]
    public void FirstSummaryOnlySetsTheBaselineThenNewerItemsAlert()
    {
        var tracker = new NotificationTracker();
        tracker.Reset("u1");

        // The first summary only sets a baseline, and repeating it alerts nothing; a new id at the
        // same time raises the first flag, but an older time does not.
        Assert.Equal((false, false), tracker.Observe(Summary("u1", 100, "a", 1)));
        Assert.Equal((false, false), tracker.Observe(Summary("u1", 100, "a", 1)));
        Assert.Equal((true, false), tracker.Observe(Summary("u1", 100, "b", 1)));
        Assert.Equal((false, false), tracker.Observe(Summary("u1", 99, "z", 1)));
    }

    [Fact]
    public void SummariesForAnotherAccountOrNoAccountAreIgnored()
    {
        var tracker = new NotificationTracker();
        // With Reset(null), no summary alerts.
        tracker.Reset(null);
        Assert.Equal((false, false), tracker.Observe(Summary("u1", 100, "a")));

        tracker.Reset("u1");
        tracker.Observe(Summary("u1", 100, "a"));
        // The u2 summary neither alerts nor moves the baseline, so u1's item at 200 still alerts.
        Assert.Equal((false, false), tracker.Observe(Summary("u2", 200, "b")));
        Assert.Equal((true, false), tracker.Observe(Summary("u1", 200, "b")));
    }
}
