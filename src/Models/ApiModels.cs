/*
 * Response shapes for the app's server calls, held as mutable property bags with no logic of their
 * own. Non-nullable strings start empty and lists start as new empty lists, so a payload that
 * omits them leaves usable values rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace QualeRen.Windows.Models;

public sealed class HandleCheckResponse
{
    public string Handle { get; set; } = "";
    public bool Available { get; set; }
    public string? Message { get; set; }
}

public sealed class RegisterCodeResponse
{
    public bool Ok { get; set; }
    public int Remaining { get; set; }
}

public sealed class MessageDto
{
    public string Id { get; set; } = "";
    public string Body { get; set; } = "";
    public long CreatedAt { get; set; }
}

public sealed class MessagesResponse
{
    public int Unread { get; set; }
    public List<MessageDto> Messages { get; set; } = new();
    /// <summary>
    /// NextCursor is nullable, so when absent it reads as null, unlike the empty-string defaults
    /// elsewhere.
    /// </summary>
    public string? NextCursor { get; set; }
}

public sealed class MarkMessagesReadResponse
{
    public bool Ok { get; set; }
    public int Unread { get; set; }
}

public sealed class LearningRecordsResponse
{
    public string UserId { get; set; } = "";
    public List<LearningRecordDto> Records { get; set; } = new();
}

public sealed class LearningRecordDto
{
    public string ModelId { get; set; } = "";
    public long OpenedAt { get; set; }
    public bool Completed { get; set; }
    /// <summary>
    /// These timestamps are plain long, so an absent one reads as 0 and cannot be told from an
    /// explicit zero; the paired bool carries the state.
    /// </summary>
    public long CompletedAt { get; set; }
    public bool Bookmarked { get; set; }
    public long BookmarkedAt { get; set; }
}

public sealed class LearningUpdateResponse
{
    public string UserId { get; set; } = "";
    /// <summary>
    /// Record is nullable, so a response without it leaves null here.
    /// </summary>
    public LearningRecordDto? Record { get; set; }
}

public sealed class GoogleStartResponse
{
    public string Request { get; set; } = "";
    public string Code { get; set; } = "";
    public long ExpiresAt { get; set; }
    public string Platform { get; set; } = "";
}

public sealed class GooglePollResponse
{
    /// <summary>
    /// Only this member pins its JSON name explicitly; the other classes rely on the serializer's
    /// naming settings.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "";
}
