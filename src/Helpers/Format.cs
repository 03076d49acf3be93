using System.Globalization;
using System.Text.RegularExpressions;

namespace QualeRen.Windows.Helpers;

/// <summary>
/// Display text for numbers, names and times. Times are Unix milliseconds.
/// </summary>
public static class Format
{
    /// <summary>
    /// Level ids are shown as the server gives them; a missing level gives "".
    /// </summary>
    public static string LevelLabel(string? level, string language) => (level ?? "").Trim();

    /// <summary>
    /// The first letter of the first two words, upper case; "?" for no name.
    /// </summary>
    public static string Initials(string? name)
    {
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return "?";
        return string.Concat(words.Take(2).Select(word => char.ToUpperInvariant(word[0])));
    }

    /// <summary>
    /// White space is folded; text longer than maxLength is cut and ends in "…".
    /// </summary>
    public static string Clip(string? text, int maxLength)
    {
        var clean = Regex.Replace(text ?? "", "\\s+", " ").Trim();
        return clean.Length <= maxLength ? clean : clean[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }

    public static string RelativeTime(long unixMilliseconds, string language)
    {
        var elapsed = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
        if (elapsed < TimeSpan.FromMinutes(1)) return UiText.Pick(language, "just now", "刚刚", "ahora");
        if (elapsed < TimeSpan.FromHours(1)) return Ago((int)elapsed.TotalMinutes, "min", "分钟", "min");
        if (elapsed < TimeSpan.FromDays(1)) return Ago((int)elapsed.TotalHours, "h", "小时", "h");
        if (elapsed < TimeSpan.FromDays(7)) return Ago((int)elapsed.TotalDays, "d", "天", "d");
        return Date(unixMilliseconds, language);
        string Ago(int count, string en, string zh, string es) => UiText.Pick(language, $"{count} {en} ago", $"{count} {zh}前", $"hace {count} {es}");
    }

    public static string Date(long unixMilliseconds, string language)
    {
        var culture = CultureInfo.GetCultureInfo(UiText.Normalize(language));
        return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).ToLocalTime().ToString("d", culture);
    }

    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        _ => (bytes / (1024.0 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
    };
}
