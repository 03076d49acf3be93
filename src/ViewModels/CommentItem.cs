/*
 * Immutable display record for one comment in a thread, with Depth giving its nesting level.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;

namespace QualeRen.Windows.ViewModels;

public sealed class CommentItem
{
    public required string Id { get; init; }
    public required string AuthorName { get; init; }
    public required string Initials { get; init; }
    public required string TimeText { get; init; }
    public required string Body { get; init; }
    public required int Depth { get; init; }
    public string ReplyToLabel { get; init; }
    public bool Deleted { get; init; }
    /// <summary>
    /// Top-level comments (Depth 0) get an empty prefix, and any deeper reply gets an arrow, so
    /// Depth 2 still shows a single arrow.
    /// </summary>
    public string Prefix => Depth > 0 ? "↳ " : "";
}
