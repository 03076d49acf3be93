using Microsoft.UI.Xaml;

namespace QualeRen.Windows.ViewModels;

/// <summary>A chat row precomputed for XAML binding (the link drives a Visibility flag).</summary>
public sealed class MessageItem
{
    public required string Id { get; init; }
    public required string Body { get; init; }
    public required string TimeText { get; init; }
    public string LinkLabel { get; init; } = "";
    public Uri? PrimaryLink { get; init; }
    /// <summary>
    /// The link row is shown only when a link is set; LinkLabel alone does not make it visible.
    /// </summary>
    public Visibility LinkVisibility =>
        PrimaryLink is null ? Visibility.Collapsed : Visibility.Visible;
}
