/*
 * Serves a read-only bundle of lesson pages and assets from a local folder, addressed by URLs
 * under one fixed origin. The constructor reads manifest.json and checks each entry's path, type,
 * size and hash format. It then requires en and zh catalogs that list exactly the manifest's
 * courses as open, ready lessons with a page entry, and adds es only if it passes the same checks.
 * If loading fails, all state is cleared, so Available is false and the lookups find nothing.
 * ReadAsync maps a GET URL to a manifest path, opens the hash-named file, and checks its length
 * and SHA-256 before returning the bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using QualeRen.Windows.Helpers;

namespace QualeRen.Windows.Services;

/// <summary>
/// The bytes read for one manifest entry, its content type, and whether the entry is a lesson page.
/// </summary>
public sealed record OfflineResource(byte[] Bytes, string Type, bool Page);

/// <summary>Validated immutable app-bundled compatibility content and public lessons.</summary>
public sealed class OfflineLibrary
{
    public const string Origin = "https://offline.qualeren.invalid";
    /// <summary>
    /// Content Security Policy text: loads come from the same origin, plus data: or blob: where
    /// listed. Form posts, base URL changes and plugin objects are blocked.
    /// </summary>
    public const string ResourcePolicy =
        "default-src 'none'; script-src 'self' 'unsafe-inline' 'unsafe-eval' blob:; style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data: blob:; font-src 'self' data:; media-src 'self' data: blob:; connect-src 'self' blob:; " +
        "worker-src 'self' blob:; frame-src 'self' blob:; form-action 'none'; base-uri 'none'; object-src 'none'";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly Regex HashPattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows only a leading slash followed by letters, digits and _ . / -, so percent-encoded or
    /// otherwise escaped paths never match.
    /// </summary>
    private static readonly Regex PathPattern = new("^/[A-Za-z0-9_./-]+$", RegexOptions.CultureInvariant);
    private static readonly Regex RequestPattern = new("^https://offline\\.qualeren\\.invalid(?::443)?(?<path>/[^?#]*)(?:[?#].*)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private readonly string _root;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<Models.CatalogModelDto>> _catalogs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _courses = new(StringComparer.Ordinal);

    internal string RootPath => _root;
    public string Revision { get; private set; }
    /// <summary>
    /// Load only adds a catalog after en and zh both pass, so two or more catalogs means a complete
    /// load.
    /// </summary>
    public bool Available => _catalogs.Count >= 2;
    public OfflineLibrary(string folder = null)
    {
        _root = Path.GetFullPath(folder ?? Path.Combine(AppContext.BaseDirectory, "offline"));
        try
        {
            Load();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidDataException)
        {
            // Clears every collection so a load that fails partway leaves no half-filled state
            // behind.
            _entries.Clear(); _catalogs.Clear(); _courses.Clear(); Revision = null;
        }
    }
    /// <summary>
    /// zh is always kept, es only when the Spanish catalog loaded, and anything else falls back to
    /// en; "fr" gives "en", and "es" without a Spanish catalog also gives "en".
    /// </summary>
    public string ResolveBundledLocale(string locale) => locale == "zh" ? "zh" : locale == "es" && _catalogs.ContainsKey("es") ? "es" : "en";
    public IReadOnlyList<Models.CatalogModelDto> Models(string locale) => !Available ? Array.Empty<Models.CatalogModelDto>()
        : _catalogs.TryGetValue(ResolveBundledLocale(locale), out var catalog) ? catalog : Array.Empty<Models.CatalogModelDto>();
    public IReadOnlyList<Models.CatalogModelDto> Models(bool chinese) => Models(chinese ? "zh" : "en");
    public bool HasLesson(string id, string locale)
    {
        var resolved = ResolveBundledLocale(locale);
        // A lesson counts only if the resolved locale's catalog lists the id and the manifest has
        // a page entry at that locale's lesson path.
        return Models(resolved).Any(model => model.Id == id) && _entries.TryGetValue(LessonPath(id, resolved), out var entry) && entry.Page;
    }
    public bool HasLesson(string id, bool chinese) => HasLesson(id, chinese ? "zh" : "en");
    public bool HasResource(string url) => Available && RequestPath(url, "GET") is { } path && _entries.ContainsKey(path);
    public Uri LessonUri(string id, string locale, string preferences = null)
    {
        var resolved = ResolveBundledLocale(locale);
        if (!HasLesson(id, resolved)) { throw new ArgumentException("This public lesson is not bundled.", nameof(id)); }
        // Preferences are escaped into a single query value; passing null adds no query at all.
        return new(Origin + LessonPath(id, resolved) + (preferences is null ? "" : "?clientPreferences=" + Uri.EscapeDataString(preferences)));
    }
    public Uri LessonUri(string id, bool chinese, string preferences = null) => LessonUri(id, chinese ? "zh" : "en", preferences);
    public bool IsLessonNavigation(string url)
    {
        // ParseManifest allows Page only on lesson paths, so for a page entry the last segment is
        // the lesson id; "/zh/vis/abc" gives id "abc" and locale zh.
        if (RequestPath(url, "GET") is not { } path || !_entries.TryGetValue(path, out var entry) || !entry.Page) { return false; }
        var id = path.Split('/')[^1];
        return HasLesson(id, path.StartsWith("/zh/", StringComparison.Ordinal) ? "zh"
            : path.StartsWith("/es/", StringComparison.Ordinal) ? "es" : "en");
    }
    public async Task<OfflineResource> ReadAsync(string url, string method,
        CancellationToken token = default)
    {
        // Unknown URLs and non-GET methods return null, while a missing, linked or altered file
        // throws instead.
        if (!Available || RequestPath(url, method) is not { } path || !_entries.TryGetValue(path, out var entry)) { return null; }
        var scoped = ResourceFile(entry);
        await using var stream = new FileStream(scoped, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The length is checked before and after reading, and ReadByte must hit end of file, so a
        // file that grows or shrinks between checks is rejected.
        if (stream.Length != entry.Bytes) { throw new InvalidDataException("Offline resource length changed."); }
        // Manifest entries are capped at 256 MiB, so the cast to int cannot overflow.
        var bytes = new byte[(int)entry.Bytes];
        await stream.ReadExactlyAsync(bytes, token);
        if (stream.ReadByte() != -1) { throw new InvalidDataException("Offline resource length changed."); }
        Verify(entry, bytes);
        return new(bytes, entry.Type, entry.Page);
    }

    public static string RequestPath(string url, string method)
    {
        // The method is compared case-sensitively, and URLs over 32 KiB are rejected before the
        // regex runs.
        if (method != "GET" || url.Length > 32 * 1024) { return null; }
        var match = RequestPattern.Match(url);
        if (!match.Success) { return null; }
        var path = match.Groups["path"].Value;
        return IsResourcePath(path) ? path : null;
    }
    private void Load()
    {
        // The root and the files folder must not be reparse points; a missing path throws, which
        // the constructor treats as a failed load.
        RejectLink(_root); RejectLink(Path.Combine(_root, "files"));
        var path = Path.Combine(_root, "manifest.json"); RejectLink(path);
        // The file size limit here is 16 MiB, but ParseManifest then rejects anything over 8 MiB.
        var length = new FileInfo(path).Length; if (length is <= 0 or > 16 * 1024 * 1024) { throw new InvalidDataException("Invalid offline manifest size."); }
        var manifest = ParseManifest(File.ReadAllBytes(path));
        foreach (var id in manifest.Courses) { _courses.Add(id); }
        foreach (var entry in manifest.Entries) { _entries.Add(entry.Key, entry.Value); }
        foreach (var locale in new[] { "en", "zh" })
        {
            if (!_entries.TryGetValue("/__native__/catalog/" + locale + ".json", out var catalog)
                || catalog.Bytes > 4 * 1024 * 1024 || catalog.Page || catalog.Type != "application/json")
            { throw new InvalidDataException("Missing offline catalog."); }
            var raw = File.ReadAllBytes(ResourceFile(catalog)); Verify(catalog, raw);
            var parsed = JsonSerializer.Deserialize<Models.CatalogResponse>(raw, Json) ??
                throw new InvalidDataException("Invalid offline catalog.");
            // Equal count, distinct ids and membership together require exactly one model per
            // course; with courses a, b, c, a catalog listing a, a, b has three models but only
            // two distinct ids, so it fails.
            if (parsed.Models is null || parsed.Models.Count != _courses.Count
                || parsed.Models.Select(model => model?.Id).Distinct(StringComparer.Ordinal).Count() != _courses.Count
                || parsed.Models.Any(model => model is null || !_courses.Contains(model.Id)
                    || model.Access != "open" || model.Status != "ready"
                    || !_entries.TryGetValue(LessonPath(model.Id, locale), out var lesson) || !lesson.Page))
            { throw new InvalidDataException("Offline catalog must contain public ready lessons only."); }
            _catalogs[locale] = parsed.Models;
        }
        // Spanish is optional and failing field checks skip it quietly, but a hash mismatch or
        // invalid JSON still throws and aborts the whole load.
        if (_entries.TryGetValue("/__native__/catalog/es.json", out var spanish)
            && spanish.Bytes <= 4 * 1024 * 1024 && !spanish.Page && spanish.Type == "application/json")
        {
            var raw = File.ReadAllBytes(ResourceFile(spanish)); Verify(spanish, raw);
            var values = JsonSerializer.Deserialize<Models.CatalogResponse>(raw, Json)?.Models;
            if (values is not null && values.Count == _courses.Count
                && values.All(model => model is not null && _courses.Contains(model.Id)
                    && model.Access == "open" && model.Status == "ready"
                    && _entries.TryGetValue(LessonPath(model.Id, "es"), out var lesson) && lesson.Page))
            { _catalogs["es"] = values; }
        }
        // Revision is set last, so it stays null unless every step above succeeded.
        Revision = manifest.Revision;
    }
    internal static Manifest ParseManifest(byte[] raw)
    {
        if (raw.Length is <= 0 or > 8 * 1024 * 1024) { throw new InvalidDataException("Invalid manifest size."); }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var manifest = JsonSerializer.Deserialize<Manifest>(raw, Json) ?? throw new InvalidDataException("Missing offline manifest.");
        // Requires schema 1, the native flag, a 40-character lowercase hex revision, 1 to 2048
        // courses and 1 to 30000 entries.
        if (manifest.Schema != 1 || !manifest.Native || manifest.Courses is null || manifest.Entries is null
            || !Regex.IsMatch(manifest.Revision ?? "", "^[0-9a-f]{40}$", RegexOptions.CultureInvariant)
            || manifest.Courses.Count is > 2048 or 0 || manifest.Entries.Count is > 30000 or 0)
        { throw new InvalidDataException("Unsupported offline manifest."); }
        foreach (var id in manifest.Courses)
        {
            // Each course id must pass the UriPolicy lesson checks and appear only once.
            if (!UriPolicy.IsLessonId(id) || !UriPolicy.IsAllowedLessonNavigation(UriPolicy.LessonUri(id, "en", null))
                || !ids.Add(id))
            { throw new InvalidDataException("Invalid offline course."); }
        }
        foreach (var pair in manifest.Entries)
        {
            // The file field must be "files/" plus the hash, so stored files are named by their
            // content. Sizes run from 0 to 256 MiB, and the type must be a simple MIME type with
            // an optional charset.
            if (pair.Value is null || !IsResourcePath(pair.Key) || !HashPattern.IsMatch(pair.Value.Sha256 ?? "")
                || pair.Value.File != "files/" + pair.Value.Sha256
                || pair.Value.Bytes is < 0 or > 256L * 1024 * 1024
                || !Regex.IsMatch(pair.Value.Type ?? "", "^[A-Za-z0-9.+-]+/[A-Za-z0-9.+-]+(?:; charset=[A-Za-z0-9-]+)?$",
                    RegexOptions.CultureInvariant))
            { throw new InvalidDataException("Invalid offline resource."); }
            // A page must be text/html at the en, zh or es lesson path of a listed course.
            if (pair.Value.Page && (pair.Value.Type != "text/html"
                || !ids.Any(id => pair.Key == LessonPath(id, "en") || pair.Key == LessonPath(id, "zh") || pair.Key == LessonPath(id, "es"))))
            { throw new InvalidDataException("Unexpected offline page."); }
        }
        return manifest;
    }
    private string ResourceFile(Entry entry)
    {
        // Links are rechecked on every access, not only at load time.
        var files = Path.Combine(_root, "files"); RejectLink(_root); RejectLink(files);
        var path = Path.Combine(files, entry.Sha256);
        RejectLink(path);
        if (new FileInfo(path).Length != entry.Bytes) { throw new InvalidDataException("Offline resource length changed."); }
        return path;
    }
    private static void Verify(Entry entry, byte[] bytes)
    {
        // Convert.ToHexString returns uppercase while the manifest hash is lowercase, hence the
        // case-insensitive compare.
        if (bytes.Length != entry.Bytes || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
        { throw new InvalidDataException("Offline resource integrity check failed."); }
    }
    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("Offline resources cannot be links."); }
    }
    /// <summary>
    /// Empty, "." and ".." segments are rejected, so paths cannot climb out of the folder. Source
    /// maps and api paths under the root, /zh and /es are never served.
    /// </summary>
    private static bool IsResourcePath(string path)
    {
        return PathPattern.IsMatch(path)
            && !path.Split('/').Skip(1).Any(part => part is "" or "." or "..")
            && !path.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/api", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/zh/api/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/zh/api", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/es/api/", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/es/api", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// ("abc", "zh") gives "/zh/vis/abc" and ("abc", "en") gives "/vis/abc".
    /// </summary>
    private static string LessonPath(string id, string locale) => (locale == "zh" ? "/zh" : locale == "es" ? "/es" : "") + "/vis/" + id;
    /// <summary>
    /// Deserialized with web defaults, so JSON property names are matched case-insensitively in
    /// camelCase.
    /// </summary>
    internal sealed class Manifest
    {
        public int Schema { get; set; }
        public string Revision { get; set; } = "";
        public bool Native { get; set; }
        public List<string> Courses { get; set; } = new();
        public Dictionary<string, Entry> Entries { get; set; } = new();
    }
    /// <summary>
    /// One manifest entry: where the resource is stored, its expected hash and length, its content
    /// type and whether it is a lesson page.
    /// </summary>
    internal sealed class Entry
    {
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Bytes { get; set; }
        public string Type { get; set; } = "";
        public bool Page { get; set; }
    }
}
