/*
 * Init-only data for one content block: kind, non-null text, optional caption, URL and model id,
 * and level.
 */
namespace QualeRen.Windows.Helpers;
public sealed class BlockItem {
    public BlockKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string? Caption { get; init; }
    public string? Url { get; init; }
    public string? ModelId { get; init; }
    public int Level { get; init; }
}
