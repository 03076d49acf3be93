/*
 * Holds the plain data shapes that account, friend, follow, survey, tracking and device responses
 * are read into. Strings default to "", and lists and the nested privacy settings default to new
 * instances, so a property left unset keeps an empty value instead of null. The properties typed
 * as nullable are the ones a caller must check. No type has behaviour beyond its property
 * initializers.
 */
using System.Text.Json;

namespace QualeRen.Windows.Models;

public sealed class ProfileResponse
{
    /// <summary>
    /// Null when the response carries no user, so callers check it before reading the profile.
    /// </summary>
    public ProfileDto? User { get; set; }
}

public sealed class ProfileDto
{
    public string Id { get; set; } = "";
    public int Uid { get; set; }
    public string Name { get; set; } = "";
    public string? Handle { get; set; }
    /// <summary>
    /// Ends in the media id of the avatar.
    /// </summary>
    public string? AvatarUrl { get; set; }
    /// <summary>
    /// Null when the profile has no banner; a banner present without X or Y keeps the centre point
    /// of 50.
    /// </summary>
    public ProfileBannerDto? Banner { get; set; }
    /// <summary>
    /// "yyyy-MM-dd" or null.
    /// </summary>
    public string? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string? Region { get; set; }
    public string? Education { get; set; }
    public bool Verified { get; set; }
    public string? Verification { get; set; }
    public bool EmailVerified { get; set; }
}

public sealed class ProfileBannerDto
{
    public string? Url { get; set; }
    /// <summary>
    /// The focus point in percent, 0 to 100.
    /// </summary>
    public double X { get; set; } = 50;
    /// <summary>
    /// Vertical focus, on the same 0 to 100 scale as X; with both left at 50, the focus is the
    /// middle of the image.
    /// </summary>
    public double Y { get; set; } = 50;
}

public sealed class MediaUploadResponse
{
    /// <summary>
    /// Null when the response has no media object; an uploaded item without an id keeps "" as its
    /// Id.
    /// </summary>
    public UploadedMediaDto? Media { get; set; }
}

public sealed class UploadedMediaDto
{
    public string Id { get; set; } = "";
}

public sealed class FriendsResponse
{
    /// <summary>
    /// Each of the three lists starts empty, so an omitted list enumerates with no items rather
    /// than failing.
    /// </summary>
    public List<FriendCardDto> Friends { get; set; } = new();
    public List<FriendCardDto> Incoming { get; set; } = new();
    public List<FriendCardDto> Outgoing { get; set; } = new();
}

public sealed class FriendSearchResponse
{
    /// <summary>
    /// Nullable, so a search answer without an account reads as null.
    /// </summary>
    public FriendCardDto? Account { get; set; }
}

public sealed class FriendCardDto
{
    public string Id { get; set; } = "";
    public int Uid { get; set; }
    public string Name { get; set; } = "";
    public string? Handle { get; set; }
    public string? AvatarUrl { get; set; }
    public ProfileBannerDto? Banner { get; set; }
    public bool Verified { get; set; }
    public string? Verification { get; set; }
    /// <summary>
    /// "none", "friends", "incoming" or "outgoing".
    /// </summary>
    public string Relation { get; set; } = "none";
    /// <summary>
    /// Set for an incoming request, which is answered by this id.
    /// </summary>
    public string? RequestId { get; set; }
    public bool Self { get; set; }
}

public sealed class FollowsStateResponse
{
    public string AccountId { get; set; } = "";
    /// <summary>
    /// The ids of the users this account follows.
    /// </summary>
    public List<string> Following { get; set; } = new();
    /// <summary>
    /// Starts as a new FollowPrivacyDto with both flags false when never set.
    /// </summary>
    public FollowPrivacyDto Privacy { get; set; } = new();
}

public sealed class FollowPrivacyDto
{
    public bool ShowFollowing { get; set; }
    public bool ShowFollowers { get; set; }
}

public sealed class ProfileFollowsResponse
{
    /// <summary>
    /// Counts are null when the profile hides them.
    /// </summary>
    public int? Following { get; set; }
    public int? Followers { get; set; }
    /// <summary>
    /// Hidden is a flag of its own, read separately from whether the counts are null.
    /// </summary>
    public bool Hidden { get; set; }
    public List<FollowPersonDto> People { get; set; } = new();
}

public sealed class FollowPersonDto
{
    public string Name { get; set; } = "";
    public string? Handle { get; set; }
}

public sealed class ProfilePublicationsResponse
{
    /// <summary>
    /// Posts use PostDto, the type BlockRenderer reads titles, excerpts and blocks from.
    /// </summary>
    public List<PostDto> Posts { get; set; } = new();
}

public sealed class EmailSubscriptionDto
{
    public bool Subscribed { get; set; }
}

public sealed class EmailVerifyResponse
{
    public bool Ok { get; set; }
}

public sealed class AccountDeleteResponse
{
    public bool Ok { get; set; }
    /// <summary>
    /// Ok and Deleted are separate flags, so one can be true without the other.
    /// </summary>
    public bool Deleted { get; set; }
}

public sealed class AccountWriteResponse
{
    public bool Ok { get; set; }
}

public sealed class VerificationApplyResponse
{
    public bool Ok { get; set; }
}

public sealed class StemSurveyHistoryResponse
{
    public string AccountId { get; set; } = "";
    public List<StemSurveyRecordDto> Records { get; set; } = new();
}

/// <summary>
/// Result defaults to a JsonElement whose ValueKind is Undefined when it is never set, so readers
/// check the kind before reading it.
/// </summary>
public sealed class StemSurveyRecordDto
{
    public string Id { get; set; } = "";
    public long CreatedAt { get; set; }
    /// <summary>
    /// Kept as raw JSON; its shape depends on the survey version.
    /// </summary>
    public JsonElement Result { get; set; }
}

public sealed class StemSurveyDeleteResponse
{
    public bool Deleted { get; set; }
}

public sealed class TrackingStateResponse
{
    public TrackingStateDto? State { get; set; }
}

public sealed class TrackingStateDto
{
    public TrackingTrialDto? Trial { get; set; }
}

public sealed class TrackingTrialDto
{
    public int QuestionsUsed { get; set; }
    public int QuestionsTotal { get; set; }
    public int QuestionsRemaining { get; set; }
    /// <summary>
    /// A double, unlike the integer counts beside it, so a fractional percentage survives.
    /// </summary>
    public double TeachingPercentUsed { get; set; }
    public int BranchesUsed { get; set; }
    public int BranchesTotal { get; set; }
    public int BankedResets { get; set; }
}

public sealed class BankedResetConsumeResponse
{
    public bool Ok { get; set; }
}

public sealed class DevicesResponse
{
    /// <summary>
    /// Starts empty, so a response without devices lists none.
    /// </summary>
    public List<DeviceDto> Devices { get; set; } = new();
    /// <summary>
    /// The id of the device making the request, when it is known.
    /// </summary>
    public string? Current { get; set; }
    /// <summary>
    /// Sessions that match no known device.
    /// </summary>
    public int Unmatched { get; set; }
}

public sealed class DeviceDto
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? UserAgent { get; set; }
    public long LastSeenAt { get; set; }
}
