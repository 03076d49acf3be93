/*
 * Compares an edited profile draft with the stored profile and builds a patch holding only changed
 * fields, keyed by request names. Text is trimmed and blanks become null before comparing. Media
 * comes from a separate pending map, where null means remove and a GUID string names new media.
 */
namespace QualeRen.Windows.Models;
public sealed record ProfileDraft(string Name, string Handle, string BirthDate,
    string Gender, string Region, string Education, double BannerX, double BannerY);
public static class ProfileChanges {
    public static Dictionary<string, object?> Between(ProfileDto baseline, ProfileDraft draft,
        IReadOnlyDictionary<string, object?> pendingMedia) {
        var patch = new Dictionary<string, object?>();
        // Ordinal comparison means a change in letter case alone still counts as a change.
        void Add(string key, string? previous, string? value) { if (!string.Equals(previous, value, StringComparison.Ordinal)) patch[key] = value; }
        Add("name", baseline.Name.Trim(), draft.Name.Trim());
        // A leading @ is ignored on both sides, so "@x" and "x" match; a null stored handle counts
        // as empty.
        Add("handle", baseline.Handle?.Trim().TrimStart('@') ?? "", draft.Handle.Trim().TrimStart('@'));
        Add("birthDate", Optional(baseline.BirthDate), Optional(draft.BirthDate));
        Add("gender", Optional(baseline.Gender), Optional(draft.Gender));
        Add("region", Optional(baseline.Region), Optional(draft.Region));
        Add("education", Optional(baseline.Education), Optional(draft.Education));
        void AddMedia(string key, string? previousUrl) {
            // Media keys absent from the pending map leave that image out of the patch.
            if (!pendingMedia.TryGetValue(key, out var value)) return;
            // A removal is sent only when there was a stored URL to remove.
            if (value is null) { if (!string.IsNullOrEmpty(previousUrl)) patch[key] = null; return; }
            if (value is not string id || !Guid.TryParseExact(id, "D", out var parsed))
                throw new ArgumentException("The selected profile image could not be recognised.");
            // The stored id is the last URL path segment; the new id is sent unless that segment
            // parses to the same GUID.
            if (!Guid.TryParseExact(previousUrl?.Split('/').LastOrDefault(), "D", out var previous) || previous != parsed)
                patch[key] = id;
        }
        AddMedia("avatarMediaId", baseline.AvatarUrl);
        AddMedia("bannerMediaId", baseline.Banner?.Url);
        // True only when a new banner id was placed in the patch.
        var droppedBanner = patch.TryGetValue("bannerMediaId", out var changedBanner) && changedBanner is string;
        var droppedBannerWasCleared = patch.ContainsKey("bannerMediaId") && changedBanner is null;
        // Rounds a percentage clamped to 0–100, with NaN or infinity mapping to 50; e.g. 33.6
        // gives 34 and 140 gives 100.
        int Focus(double value) => double.IsFinite(value) ? (int)Math.Round(Math.Clamp(value, 0, 100)) : 50;
        // Focus goes with a new banner, or when an existing banner's rounded focus moves, but
        // never with a banner removal.
        if (!droppedBannerWasCleared && (droppedBanner || baseline.Banner is not null && (Focus(draft.BannerX) != Focus(baseline.Banner.X) || Focus(draft.BannerY) != Focus(baseline.Banner.Y)))) {
            patch["bannerFocus"] = new { x = Focus(draft.BannerX), y = Focus(draft.BannerY) };
        }
        return patch;
        static string? Optional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
