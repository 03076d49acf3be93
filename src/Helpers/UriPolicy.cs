using System.Text.RegularExpressions;
using QualeRen.Windows.Services;

namespace QualeRen.Windows.Helpers;

/// <summary>
/// The addresses the app builds and the ones it lets a web view open. Lessons live on the website
/// at [/zh|/es]/vis/{id}; the chemistry lab, id "lab_chemistry", at [/zh|/es]/lab/chemistry.
/// </summary>
public static class UriPolicy
{
    private const string Site = "https://qualeren.com";
    private const string ChemistryLab = "lab_chemistry";
    private static readonly Regex LessonIdPattern = new("^[a-z][a-z0-9_]{1,63}$", RegexOptions.CultureInvariant);
    private static readonly Regex LessonRoute = new("^/(?:(?:zh|es)/)?vis/([a-z][a-z0-9_]{1,63})/?$", RegexOptions.CultureInvariant);
    private static readonly Regex LabRoute = new("^/(?:(?:zh|es)/)?lab/chemistry/?$", RegexOptions.CultureInvariant);
    private static readonly Regex LoginRoute = new("^/(?:(?:zh|es)/)?login/?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A section page such as "math" shares the lesson pattern but is no lesson.
    /// </summary>
    public static bool IsLessonId(string id)
        => id is not null && LessonIdPattern.IsMatch(id) && SectionCatalog.All.All(section => section.Id != id);

    public static Uri LessonUri(string id, string locale, string? clientPreferences)
    {
        if (!IsLessonId(id)) throw new ArgumentException("Invalid lesson id.", nameof(id));
        var language = UiText.Normalize(locale);
        var prefix = language is "zh" or "es" ? "/" + language : "";
        var path = id == ChemistryLab ? "/lab/chemistry" : "/vis/" + id;
        return new Uri(Site + prefix + path + (clientPreferences is null ? "" : "?clientPreferences=" + Uri.EscapeDataString(clientPreferences)));
    }

    public static bool IsAllowedLessonNavigation(Uri uri) => ExtractLessonId(uri) is not null;

    /// <summary>
    /// The lesson a website address opens, or null for any other address.
    /// </summary>
    public static string? ExtractLessonId(Uri uri)
    {
        if (!IsSite(uri)) return null;
        if (LabRoute.IsMatch(uri.AbsolutePath)) return ChemistryLab;
        var match = LessonRoute.Match(uri.AbsolutePath);
        return match.Success && IsLessonId(match.Groups[1].Value) ? match.Groups[1].Value : null;
    }

    public static bool IsLoginPath(Uri uri) => IsSite(uri) && LoginRoute.IsMatch(uri.AbsolutePath);

    /// <summary>
    /// English has no prefix; every other language is "/" plus its normalized code.
    /// </summary>
    public static string LocalePrefix(string locale)
    {
        var language = UiText.Normalize(locale);
        return language == "en" ? "" : "/" + language;
    }

    public static Uri SiteUri(string path, string language) => new(Site + LocalePrefix(language) + path);

    /// <summary>
    /// Only https with a host and no user info leaves the app for the browser.
    /// </summary>
    public static bool IsSafeExternal(Uri uri) => uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;

    /// <summary>
    /// Root-relative image paths are served by the API origin; absolute ones must be https or the
    /// API origin itself. Anything else gives null.
    /// </summary>
    public static Uri? ProfileImageUri(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal)) url = ApiClient.Origin + url;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (IsSafeExternal(uri) || uri.GetLeftPart(UriPartial.Authority) == ApiClient.Origin) ? uri : null;
    }

    /// <summary>
    /// Uploaded media by id; the address ends in the id, as profile images do.
    /// </summary>
    public static Uri? MediaUri(string mediaId)
        => Guid.TryParseExact(mediaId, "D", out var id) ? new Uri(ApiClient.Origin + "/api/media/" + id.ToString("D")) : null;

    private static bool IsSite(Uri uri)
        => uri.IsAbsoluteUri && uri.Scheme == "https" && uri.Host == "qualeren.com" && uri.Port == 443 && uri.UserInfo.Length == 0;
}
