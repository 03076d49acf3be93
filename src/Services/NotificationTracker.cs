/*
 * Keeps, for one account, a cursor for each channel holding the time and id of the newest unread
 * item. Observe reports which channels moved forward since the last summary. The first summary
 * after Reset only sets the cursors and reports nothing.
 */
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed class NotificationTracker
{
    private string? _account;
    private bool _initialized;
    private (long Time, string Id) _system;
    private (long Time, string Id) _direct;
    public void Reset(string? account)
    {
        _account = account;
        _initialized = false;
        _system = (0, "");
        _direct = (0, "");
    }
    public (bool System, bool Direct) Observe(NotificationSummaryDto summary)
    {
        // A missing account or a summary for another account changes no cursor.
        if (string.IsNullOrEmpty(_account) || summary.AccountId != _account) return (false, false);
        var system = Advance(ref _system, summary.System);
        var direct = Advance(ref _direct, summary.Direct);
        if (!_initialized)
        {
            _initialized = true;
            return (false, false);
        }
        return (system, direct);
    }
    private static bool Advance(ref (long Time, string Id) cursor, NotificationChannelDto channel)
    {
        // A channel with no unread items, a missing or non-positive time, or an empty id leaves
        // its cursor unchanged.
        if (channel.Unread <= 0 || channel.LatestAt is not > 0 || string.IsNullOrEmpty(channel.LatestId)) return false;
        var time = channel.LatestAt.Value;
        // Orders by time, then by ordinal id. With cursor (100,"b"): (100,"a") and (99,"z") return
        // false, and (100,"c") returns true.
        if (time < cursor.Time || (time == cursor.Time && string.CompareOrdinal(channel.LatestId, cursor.Id) <= 0)) return false;
        cursor = (time, channel.LatestId);
        return true;
    }
}
