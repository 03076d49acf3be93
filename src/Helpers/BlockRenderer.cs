using System.Text.Json;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Helpers;

public enum BlockKind
{
    Paragraph,
    Heading,
    Image,
    Formula,
    Model
}

/// <summary>
/// Reads the block JSON of posts and comments: a list of blocks with a "type" ("paragraph",
/// "heading", "image", "formula", "model"), text in "text" or in "children" of text nodes, and
/// "level", "url", "caption" or "modelId" where the type has one.
/// </summary>
public static class BlockRenderer
{
    public static string Title(PostDto post, string language)
    {
        if (!string.IsNullOrWhiteSpace(post.Title)) return post.Title.Trim();
        var first = Blocks(post.Blocks).Select(TextOf).FirstOrDefault(text => text.Length > 0);
        return first is not null ? Format.Clip(first, 60) : UiText.Pick(language, "Untitled", "无标题", "Sin título");
    }

    public static string BodyExcerpt(PostDto post, string language, int maxLength = 140) => Format.Clip(PlainText(post.Blocks), maxLength);

    public static string CommentExcerpt(CommentDto comment, string language) => Format.Clip(PlainText(comment.Blocks), 100);

    public static List<BlockItem> ParsePost(PostDto post, string language) => Blocks(post.Blocks).Select(block => Property(block, "type") switch
    {
        "heading" => new BlockItem { Kind = BlockKind.Heading, Text = TextOf(block), Level = block.TryGetProperty("level", out var level) && level.TryGetInt32(out var value) ? value : 2 },
        "image" => new BlockItem { Kind = BlockKind.Image, Url = Property(block, "url"), Caption = Property(block, "caption") },
        "formula" => new BlockItem { Kind = BlockKind.Formula, Text = TextOf(block) },
        "model" => new BlockItem { Kind = BlockKind.Model, ModelId = Property(block, "modelId"), Text = TextOf(block) },
        _ => new BlockItem { Kind = BlockKind.Paragraph, Text = TextOf(block) }
    }).ToList();

    /// <summary>
    /// The text of a block list, blocks joined by a space.
    /// </summary>
    public static string PlainText(JsonElement blocks) => string.Join(" ", Blocks(blocks).Select(TextOf).Where(text => text.Length > 0));

    private static IEnumerable<JsonElement> Blocks(JsonElement blocks)
        => blocks.ValueKind == JsonValueKind.Array ? blocks.EnumerateArray().Where(block => block.ValueKind == JsonValueKind.Object) : [];

    private static string? Property(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string TextOf(JsonElement node)
    {
        if (Property(node, "text") is { } text) return text;
        return node.ValueKind == JsonValueKind.Object && node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array
            ? string.Concat(children.EnumerateArray().Select(TextOf))
            : "";
    }
}
