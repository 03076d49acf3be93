/*
 * Serves per-locale lists of catalog models and tracks, using the offline library's bundled models
 * as the baseline and replacing them with the server catalog when it can be fetched. Results are
 * cached per normalised locale. Background refreshes are de-duplicated per locale, and Updated is
 * raised when data for the active locale arrives. The static helpers classify a model's access and
 * readiness. They also choose a title and summary, avoiding CJK text for languages that do not use
 * it.
 */
using System.Text.Json;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

/// <summary>Loads the live catalog with the installed curriculum as the baseline.</summary>
public sealed class CatalogService
{
    private readonly ApiClient _api;
    private readonly SettingsService _settings;
    public OfflineLibrary Offline { get; }
    public event EventHandler? Updated;

    private readonly Dictionary<string, IReadOnlyList<CatalogModelDto>> _models = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<CatalogTrackDto>> _tracks = new(StringComparer.Ordinal);
    /// <summary>
    /// Locales with a background refresh in progress, so repeated calls do not start duplicate
    /// fetches.
    /// </summary>
    private readonly HashSet<string> _refreshing = new(StringComparer.Ordinal);
    public CourseContentUpdater ContentUpdates { get; } = new();

    public CatalogService(ApiClient api, SettingsService settings, OfflineLibrary? offline = null)
    {
        _api = api;
        _settings = settings;
        // When no library is injected, one is opened through ContentUpdates and a fire-and-forget
        // content refresh starts; an injected library skips both.
        Offline = offline ?? ContentUpdates.OpenLibrary();
        if (offline is null) _ = Task.Run(() => ContentUpdates.RefreshAsync(Offline));
    }

    private string ActiveLocale => UiText.Normalize(_settings.Language);
    public IReadOnlyList<CatalogModelDto> BundledModels => Offline.Models(ActiveLocale);

    /// <summary>
    /// Tracks exist only after an online fetch that returned a non-empty track list; until then the
    /// result is empty.
    /// </summary>
    public IReadOnlyList<CatalogTrackDto> GetTracks() =>
        _tracks.TryGetValue(ActiveLocale, out var tracks) ? tracks : Array.Empty<CatalogTrackDto>();

    public bool HasBundledLesson(CatalogModelDto model) =>
        model.Access == "open" && model.Status == "ready" && Offline.HasLesson(model.Id, ActiveLocale);

    public async Task<IReadOnlyList<CatalogModelDto>> GetModelsAsync(
        bool force = false, CancellationToken cancellationToken = default)
    {
        var locale = ActiveLocale;
        if (_models.TryGetValue(locale, out var cached) && !force) return cached;
        var bundled = Offline.Models(locale);
        // Bundled data is cached and returned at once, while an unawaited refresh may later
        // replace it and raise Updated.
        if (bundled.Count > 0 && !force)
        {
            _models[locale] = bundled;
            RefreshInBackgroundAsync(locale);
            return bundled;
        }
        // Reached when forced or when nothing is bundled. A failure falls back to cached or
        // bundled models only if the call was not cancelled and bundled data exists; otherwise the
        // exception propagates.
        try { return await RefreshOnlineAsync(locale, cancellationToken); }
        catch when (!cancellationToken.IsCancellationRequested && bundled.Count > 0)
        {
            return _models.TryGetValue(locale, out cached) ? cached : bundled;
        }
    }

    private async Task RefreshInBackgroundAsync(string locale)
    {
        // Add returns false while this locale is already refreshing. Errors are swallowed because
        // a bundled result has already been returned.
        if (!_refreshing.Add(locale)) return;
        try { await RefreshOnlineAsync(locale, CancellationToken.None); }
        catch { }
        finally { _refreshing.Remove(locale); }
    }

    private async Task<IReadOnlyList<CatalogModelDto>> RefreshOnlineAsync(string locale, CancellationToken token)
    {
        var response = await _api.GetAsync<CatalogResponse>("api/models?view=catalog&locale=" + locale, token);
        token.ThrowIfCancellationRequested();
        // A missing response or model list throws before the cache is touched, so earlier data
        // survives.
        var models = response?.Models ?? throw new InvalidDataException("The catalog response was empty.");
        _models[locale] = models;
        var tracks = response.Tracks;
        // An empty or missing track list keeps the previously cached tracks.
        if (tracks is { Count: > 0 }) _tracks[locale] = tracks;
        // Raised only if the user has not switched locale during the fetch.
        if (ActiveLocale == locale) Updated?.Invoke(this, EventArgs.Empty);
        return models;
    }

    // `Access` from the server wins; the id heuristic applies only when no access tier is given.
    public static bool IsOpenForGuest(CatalogModelDto model) => model.Access == "open"
        || (string.IsNullOrEmpty(model.Access) && SectionCatalog.IsGuestOpen(model.Id));

    public static bool IsPlanned(CatalogModelDto model) => model.Access == "planned"
        || string.Equals(model.Status, "planned", StringComparison.OrdinalIgnoreCase);

    public static bool IsReady(CatalogModelDto model) =>
        string.Equals(model.Status, "ready", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For zh, zh-hant and ja the title is used as-is. Otherwise a blank or CJK title falls back to
    /// English when present, so ("en", "力学", "Mechanics") gives "Mechanics".
    /// </summary>
    public static string Title(CatalogModelDto model, string language) =>
        language is "zh" or "zh-hant" or "ja"
            ? model.Title
            : string.IsNullOrWhiteSpace(model.Title) || HasCjk(model.Title)
                ? !string.IsNullOrWhiteSpace(model.English) ? model.English : model.Title
                : model.Title;

    public static string Title(CatalogModelDto model, bool chinese) => Title(model, chinese ? "zh" : "en");

    public static string Summary(CatalogModelDto model, string language)
    {
        var allowsCjk = language is "zh" or "zh-hant" or "ja";
        // Fallback order is summary, goal, joined tags, then a generated discipline sentence. Any
        // text containing CJK is skipped for languages that do not allow it.
        if (!string.IsNullOrWhiteSpace(model.Summary) && (allowsCjk || !HasCjk(model.Summary)))
            return model.Summary.Trim();
        if (!string.IsNullOrWhiteSpace(model.Goal) && (allowsCjk || !HasCjk(model.Goal)))
            return model.Goal.Trim();
        if (model.Tags is { Count: > 0 })
        {
            var tags = model.Tags.Where(t => !string.IsNullOrWhiteSpace(t) && (allowsCjk || !HasCjk(t))).ToArray();
            if (tags.Length > 0) return string.Join(" · ", tags);
        }
        if (!string.IsNullOrWhiteSpace(model.Discipline))
        {
            var discipline = SectionCatalog.Label(model.Discipline, language);
            return UiText.Pick(language,
                $"Interactive {discipline} visualization.",
                $"交互式{discipline}可视化课程。",
                $"Visualización interactiva de {discipline}.");
        }
        // Last resort, which may be empty or contain CJK.
        return (model.Summary ?? "").Trim();
    }

    public static string Summary(CatalogModelDto model, bool chinese) => Summary(model, chinese ? "zh" : "en");

    private static bool HasCjk(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        foreach (var rune in value.EnumerateRunes())
        {
            var code = rune.Value;
            // Checks only the CJK Unified Ideographs block and Extension A, so kana and Hangul do
            // not count.
            if (code is >= 0x4E00 and <= 0x9FFF or >= 0x3400 and <= 0x4DBF) return true;
        }
        return false;
    }
}
