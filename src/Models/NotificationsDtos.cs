/*
 * Carries an account's notification summary, split into system and direct channels, each with an
 * unread count and an optional latest id and time.
 */
namespace QualeRen.Windows.Models;
public sealed class NotificationChannelDto {
    public int Unread { get; set; }
    public string? LatestId { get; set; }
    public long? LatestAt { get; set; }
}
public sealed class NotificationSummaryDto {
    public string AccountId { get; set; } = "";
    public NotificationChannelDto System { get; set; } = new();
    public NotificationChannelDto Direct { get; set; } = new();
}
