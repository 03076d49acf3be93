/*
 * Holds one catalog entry's display data for XAML binding. Most fields are init-only and fixed
 * after creation, while Preview, ProgressLabel, Completed and Bookmarked can change and raise
 * notifications through the inherited Set. Computed properties turn these values into visibility,
 * text, glyph, brush and opacity choices, so the view binds to them instead of deciding itself.
 * Completed and Bookmarked each re-announce their dependent computed properties, because those
 * have no backing field of their own to notify.
 */
using QualeRen.Windows.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace QualeRen.Windows.ViewModels;

public sealed class CatalogItem : ObservableObject
{
    private bool _completed;
    private bool _bookmarked;
    private ImageSource? _preview;
    private string _progressLabel = "";

    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Collapsed for a null, empty or whitespace-only Summary, so an entry without one takes no
    /// space.
    /// </summary>
    public Visibility SummaryVisibility => string.IsNullOrWhiteSpace(Summary) ? Visibility.Collapsed : Visibility.Visible;
    public required string Meta { get; init; }
    public required string TrackBadge { get; init; }
    public Visibility TrackBadgeVisibility => string.IsNullOrWhiteSpace(TrackBadge) ? Visibility.Collapsed : Visibility.Visible;
    public required string LevelLabel { get; init; }
    public required string StatusLabel { get; init; }
    public required Brush StatusBrush { get; init; }
    public required Brush SectionBrush { get; init; }
    public required bool IsReady { get; init; }
    public required bool CanOpen { get; init; }
    public string Access { get; init; } = "";
    public required string SearchText { get; init; }
    public string SaveLabel { get; init; } = "";
    public string SavedLabel { get; init; } = "";
    public string MarkCompleteLabel { get; init; } = "";
    public string MarkIncompleteLabel { get; init; } = "";
    public string Monogram { get; init; } = "";
    public string CompletedLabel { get; init; } = "";
    public string OpenLabel { get; init; } = "";
    public ImageSource? Preview
    {
        get => _preview;
        set => Set(ref _preview, value);
    }

    public string ProgressLabel
    {
        get => _progressLabel;
        set => Set(ref _progressLabel, value);
    }

    public bool Completed
    {
        get => _completed;
        set
        {
            // The dependent notifications are raised only when Set reports a change; without them,
            // bound labels and brushes would keep showing the old state.
            if (Set(ref _completed, value))
            {
                OnPropertyChanged(nameof(CompleteText));
                OnPropertyChanged(nameof(CompleteForeground));
                OnPropertyChanged(nameof(CompleteBackground));
            }
        }
    }

    /// <summary>
    /// Shows the action that reverses the current state, so a completed item offers the incomplete
    /// label.
    /// </summary>
    public string CompleteText => Completed ? MarkIncompleteLabel : MarkCompleteLabel;

    public bool Bookmarked
    {
        get => _bookmarked;
        set
        {
            if (Set(ref _bookmarked, value))
            {
                OnPropertyChanged(nameof(BookmarkText));
                OnPropertyChanged(nameof(BookmarkGlyph));
                OnPropertyChanged(nameof(BookmarkForeground));
                OnPropertyChanged(nameof(BookmarkBackground));
            }
        }
    }

    public string BookmarkText => Bookmarked ? SavedLabel : SaveLabel;
    public string BookmarkGlyph => Bookmarked ? "\uE735" : "\uE734";
    public Brush BookmarkForeground => Brushes.Resource(Bookmarked ? "GoldDeepBrush" : "MutedBrush");
    public Brush BookmarkBackground => Brushes.Resource(Bookmarked ? "GoldSoftBrush" : "TrayBrush");
    public Brush CompleteForeground => Brushes.Resource(Completed ? "SuccessBrush" : "MutedBrush");
    public Brush CompleteBackground => Brushes.Resource(Completed ? "SuccessSoftBrush" : "TrayBrush");
    /// <summary>
    /// Items that are not ready draw at 68% opacity; IsReady is init-only, so this never needs a
    /// change notification.
    /// </summary>
    public double CardOpacity => IsReady ? 1 : 0.68;
}
