/*
 * Packs a direct message's text and optional reply reference into one string and unpacks it again.
 * Plain text passes through unchanged. Otherwise a \x01 marker, a JSON header and a newline go
 * before the text, and Decode reverses Encode.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QualeRen.Windows.Models;

public sealed record DmContent(string Text, DmReply? Reply = null)
{
    public string Encode()
    {
        // Text that already starts with the marker still gets a header, even an empty one, so
        // Decode does not misread it.
        if (Reply is null && !Text.StartsWith('\x01'))
        {
            return Text;
        }

        var payload = new Dictionary<string, string>();
        if (Reply is not null)
        {
            var quote = Regex.Replace(Reply.Quote, "\\s+", " ").Trim();
            payload["r"] = Reply.Id;
            // Whitespace runs collapse first, so a 200-character quote becomes 139 characters plus
            // an ellipsis, 140 in all.
            payload["q"] = quote.Length > 140 ? quote[..139] + "…" : quote;
        }

        return '\x01' + JsonSerializer.Serialize(payload) + '\n' + Text;
    }

    public static DmContent Decode(string raw)
    {
        var split = raw.IndexOf('\n');
        // Without a newline there is no end to the header, so the whole string is text.
        if (!raw.StartsWith('\x01') || split < 0)
        {
            return new DmContent(raw);
        }

        try
        {
            using var document = JsonDocument.Parse(raw[1..split]);
            DmReply? reply = null;
            if (document.RootElement.TryGetProperty("r", out var id) &&
                id.ValueKind == JsonValueKind.String &&
                !string.IsNullOrEmpty(id.GetString()))
            {
                reply = new DmReply(
                    id.GetString()!,
                    document.RootElement.TryGetProperty("q", out var quote) && quote.ValueKind == JsonValueKind.String
                        ? quote.GetString() ?? string.Empty
                        : string.Empty);
            }

            return new DmContent(raw[(split + 1)..], reply);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            // A malformed or non-object header leaves the raw string, marker included, as text.
            return new DmContent(raw);
        }
    }
}
