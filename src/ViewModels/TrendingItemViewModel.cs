/*
 * Holds one read-only trending row; ExcerptVisibility is computed on every read from the init-only
 * Excerpt and collapses when it is blank.
 */
using Microsoft.UI.Xaml;

namespace QualeRen.Windows.ViewModels;

/// <summary>
/// Top 5 上升话题行。Excerpt 为空时整行正文栏折叠，仅保留 rank + title。
/// </summary>
public sealed class TrendingItemViewModel
{
    public required int Rank { get; init; }
    public required string RankLabel { get; init; }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Excerpt { get; init; }

    public Visibility ExcerptVisibility =>
        string.IsNullOrWhiteSpace(Excerpt) ? Visibility.Collapsed : Visibility.Visible;
}
