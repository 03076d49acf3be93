// Stand-in API server: the in-memory state behind StubApi. Handlers lock the store while they
// read or change it.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace QualeRen.Api.Stub;

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public int Uid { get; init; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string Handle { get; set; } = "";
    public bool EmailVerified { get; set; }
    public string Locale { get; set; } = "en";
    public bool FriendSearchHidden { get; set; }
    public bool HideOtherLanguage { get; set; }
    public bool EmailSubscribed { get; set; } = true;
    public string? AvatarMediaId { get; set; }
    public string? BannerMediaId { get; set; }
    public int BannerX { get; set; } = 50;
    public int BannerY { get; set; } = 50;
    public string? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string? Region { get; set; }
    public string? Education { get; set; }
    public bool ShowFollowing { get; set; } = true;
    public bool ShowFollowers { get; set; } = true;
    public HashSet<string> Following { get; } = [];
    public JsonObject Preferences { get; set; } = new() { ["collectActivity"] = false, ["personalizedFeed"] = false, ["foldEarlier"] = true, ["curriculum"] = "auto", ["updatedAt"] = 0L };
    public JsonNode TrackingProgress { get; set; } = new JsonObject();
    public int BankedResets { get; set; } = 1;
    public List<SurveyRecord> Surveys { get; } = [];
    public Dictionary<string, JsonObject> Learning { get; } = [];
    public List<SystemMessage> Messages { get; } = [];
    public List<DmKeyRecord> DmKeys { get; } = [];
    public DmKeyRecord? ActiveKey => DmKeys.LastOrDefault(key => key.Active);
}

public sealed record SurveyRecord(string Id, long CreatedAt, JsonNode Result);
public sealed class SystemMessage { public string Id { get; } = Guid.NewGuid().ToString("N"); public string Body { get; init; } = ""; public long CreatedAt { get; init; } public bool Read { get; set; } }
public sealed class Device { public string Id { get; } = Guid.NewGuid().ToString("N"); public string AccountId { get; init; } = ""; public string Token { get; init; } = ""; public string? Name { get; set; } public string? UserAgent { get; set; } public long LastSeenAt { get; set; } }
public sealed record Session(string AccountId, string? DeviceId);
public sealed record MailedCode(string To, string Purpose, string Code);
public sealed class GoogleRequest { public string Challenge { get; init; } = ""; public string Code { get; init; } = ""; public long ExpiresAt { get; init; } public string? AccountId { get; set; } }
public sealed class FriendRequest { public string Id { get; } = Guid.NewGuid().ToString("N"); public string From { get; init; } = ""; public string To { get; init; } = ""; }
public sealed class Media { public string OwnerId { get; init; } = ""; public string Mime { get; init; } = ""; public byte[] Bytes { get; init; } = []; }

public sealed class Post
{
    public string Id { get; } = Guid.NewGuid().ToString("D");
    public long Sequence { get; init; }
    public string AuthorId { get; init; } = "";
    public string Section { get; init; } = "";
    public string Kind { get; init; } = "post";
    public string? Title { get; init; }
    public JsonNode Blocks { get; init; } = new JsonArray();
    public string Text { get; init; } = "";
    public List<string> Tags { get; init; } = [];
    public long CreatedAt { get; init; }
    public string Visibility { get; set; } = "public";
    public bool Pinned { get; set; }
    public int Views { get; set; }
    public Dictionary<string, HashSet<string>> Reactions { get; } = new() { ["like"] = [], ["bookmark"] = [], ["repost"] = [] };
    public List<Comment> Comments { get; } = [];
}

public sealed class Comment { public string Id { get; } = Guid.NewGuid().ToString("N"); public string? ParentId { get; init; } public string AuthorId { get; init; } = ""; public JsonNode Blocks { get; init; } = new JsonArray(); public long CreatedAt { get; init; } }

public sealed class DmKeyRecord
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public JsonObject Fields { get; set; } = new();
    public bool Active { get; set; } = true;
}

public sealed class DmMessageRecord
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string SenderKeyId { get; set; } = "";
    public string RecipientKeyId { get; set; } = "";
    public string Iv { get; set; } = "";
    public string Ciphertext { get; set; } = "";
    public long CreatedAt { get; init; }
    public long? ReadAt { get; set; }
    public long? EditedAt { get; set; }
    public long? WithdrawnAt { get; set; }
}

public sealed class StubStore
{
    public List<Account> Accounts { get; } = [];
    public Dictionary<string, Session> Sessions { get; } = [];
    public List<Device> Devices { get; } = [];
    /// <summary>
    /// Mail the server would send; tests read verification codes here, and Mail prints each one.
    /// </summary>
    public List<MailedCode> Outbox { get; } = [];
    public Dictionary<string, string> PendingCodes { get; } = [];
    public Dictionary<string, GoogleRequest> GoogleRequests { get; } = [];
    public TimeSpan GoogleLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public List<FriendRequest> FriendRequests { get; } = [];
    public HashSet<(string, string)> Friendships { get; } = [];
    public Dictionary<string, Media> Media { get; } = [];
    public List<Post> Posts { get; } = [];
    public List<DmMessageRecord> DirectMessages { get; } = [];
    /// <summary>
    /// (viewer, peer) → muted/blocked choices.
    /// </summary>
    public Dictionary<(string, string), HashSet<string>> DmChoices { get; } = [];
    public List<JsonObject> VerificationApplications { get; } = [];
    public List<(int Uid, string Reason)> Appeals { get; } = [];
    /// <summary>
    /// The course-content release; null when no bundled library was found to build it from.
    /// </summary>
    public ContentRelease? Content { get; set; }
    private long _sequence;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public long NextSequence() => ++_sequence;
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// The newest code mailed to an address for a purpose, as a person reads it from their mail.
    /// </summary>
    public string? LastCode(string to, string purpose) => Outbox.LastOrDefault(mail => mail.To == to && mail.Purpose == purpose)?.Code;

    public string Mail(string to, string purpose)
    {
        var code = NewCode();
        PendingCodes[purpose + "|" + to] = code;
        Outbox.Add(new MailedCode(to, purpose, code));
        // A person running the stand-in reads the mail here, as in a mail server's log.
        Console.WriteLine($"mail to {to}, {purpose}: {code}");
        return code;
    }

    /// <summary>
    /// A code is good once: a match consumes it.
    /// </summary>
    public bool TakeCode(string to, string purpose, string? code)
        => code is { Length: > 0 } && PendingCodes.TryGetValue(purpose + "|" + to, out var expected) && expected == code && PendingCodes.Remove(purpose + "|" + to);

    public Account? Find(string id) => Accounts.FirstOrDefault(account => account.Id == id);
    public Account? ByHandle(string handle) => Accounts.FirstOrDefault(account => string.Equals(account.Handle, handle.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase));
    public bool AreFriends(string a, string b) => Friendships.Contains((a, b)) || Friendships.Contains((b, a));

    public void Notify(Account account, string body) => account.Messages.Add(new SystemMessage { Body = body, CreatedAt = Now });
}
