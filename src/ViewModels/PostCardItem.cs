/*
 * Holds one feed card's display data: everything is fixed at construction except LikeCount, Liked
 * and Bookmarked, which ForumViewModel changes when a reaction is toggled. Each of these setters
 * raises change notices for the derived label, glyph and brushes only when Set reports a real
 * change, so bindings refresh without converters. The Visibility properties read init-only sources
 * and therefore never need notifying.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace QualeRen.Windows.ViewModels;

/// <summary>
/// One forum feed card — pre-rendered strings + bindable Visibility flags so
/// XAML stays declarative (no converters needed).
/// </summary>
public sealed class PostCardItem : ObservableObject
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Excerpt { get; init; }
    public Visibility ExcerptVisibility =>
        string.IsNullOrWhiteSpace(Excerpt) ? Visibility.Collapsed : Visibility.Visible;

    public required string AuthorName { get; init; }
    public required string AuthorHandle { get; init; }
    public required string AuthorHandleText { get; init; }
    public AuthorDto AuthorSnapshot { get; init; } = default!;
    public ImageSource? AuthorAvatar { get; init; }
    public bool IsVerified { get; init; }
    public string? VerificationTitle { get; init; }
    public Visibility VerifiedVisibility => IsVerified ? Visibility.Visible : Visibility.Collapsed;
    public required string TimeText { get; init; }
    public bool Pinned { get; init; }
    public Visibility PinnedVisibility => Pinned ? Visibility.Visible : Visibility.Collapsed;
    public bool IsArticle { get; init; }
    public string KindLabel { get; init; } = "";
    public Visibility KindVisibility =>
        IsArticle ? Visibility.Visible : Visibility.Collapsed;
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public Visibility TagsVisibility =>
        Tags.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string HotCommentAuthor { get; init; } = "";
    public string HotCommentText { get; init; } = "";
    public Visibility HotCommentVisibility =>
        !string.IsNullOrWhiteSpace(HotCommentText)
            ? Visibility.Visible
            : Visibility.Collapsed;
    public int CommentCount { get; init; }
    public int ViewCount { get; init; }
    public required string MetaCountsText { get; init; }
    public string OpenLabel { get; init; } = "Open";

    private int _likeCount;
    public int LikeCount
    {
        get => _likeCount;
        set
        {
            // LikeCount only feeds the label; the like brushes depend on Liked alone.
            if (Set(ref _likeCount, value))
                OnPropertyChanged(nameof(LikeButtonLabel));
        }
    }

    private bool _liked;
    public bool Liked
    {
        get => _liked;
        set
        {
            if (Set(ref _liked, value))
            {
                OnPropertyChanged(nameof(LikeButtonLabel));
                OnPropertyChanged(nameof(LikeForeground));
                OnPropertyChanged(nameof(LikeBackground));
            }
        }
    }

    private bool _bookmarked;
    public bool Bookmarked
    {
        get => _bookmarked;
        set
        {
            // Bookmarked drives the glyph and both brushes, so all three are raised together.
            if (Set(ref _bookmarked, value))
            {
                OnPropertyChanged(nameof(BookmarkGlyph));
                OnPropertyChanged(nameof(BookmarkForeground));
                OnPropertyChanged(nameof(BookmarkBackground));
            }
        }
    }

    /// <summary>
    /// Zero or below shows the empty heart; a count of 3 gives "♥ 3".
    /// </summary>
    public string LikeButtonLabel => LikeCount <= 0 ? "♡" : $"♥ {LikeCount}";
    /// <summary>
    /// Brush keys are resolved through Brushes.Resource on every read: gold keys when active, muted
    /// and tray keys otherwise.
    /// </summary>
    public Brush LikeForeground => Brushes.Resource(Liked ? "GoldDeepBrush" : "MutedBrush");
    public Brush LikeBackground => Brushes.Resource(Liked ? "GoldSoftBrush" : "TrayBrush");
    public string BookmarkGlyph => Bookmarked ? "\uE735" : "\uE734"; // filled / outline
    public Brush BookmarkForeground => Brushes.Resource(Bookmarked ? "GoldDeepBrush" : "MutedBrush");
    public Brush BookmarkBackground => Brushes.Resource(Bookmarked ? "GoldSoftBrush" : "TrayBrush");
}
