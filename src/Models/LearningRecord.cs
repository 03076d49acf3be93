/*
 * Holds timestamped open, complete and bookmark state for a model per account, and a queued change
 * in which each nullable flag stays null when that field is not part of the change.
 */
namespace QualeRen.Windows.Models;
public sealed class LearningRecord {
    public string ModelId { get; set; } = "";
    public long OpenedAt { get; set; }
    public bool Completed { get; set; }
    public long CompletedAt { get; set; }
    public bool Bookmarked { get; set; }
    public long BookmarkedAt { get; set; }
    /// <summary>
    /// Every field is a value type or an immutable string, so the copy shares no mutable state with
    /// the original.
    /// </summary>
    public LearningRecord Clone() => new() {
        ModelId = ModelId, OpenedAt = OpenedAt, Completed = Completed,
        CompletedAt = CompletedAt, Bookmarked = Bookmarked, BookmarkedAt = BookmarkedAt
    };
}
public sealed class PendingLearningChange {
    public string AccountId { get; set; } = "";
    public string ModelId { get; set; } = "";
    public long At { get; set; }
    /// <summary>
    /// Null here means "no change" rather than false.
    /// </summary>
    public bool? Opened { get; set; }
    public bool? Completed { get; set; }
    public bool? Bookmarked { get; set; }
}
