/*
 * Keeps the user's preferences in one JSON object in memory and writes the whole object back after
 * every change. LoadAsync replaces the in-memory values once at start-up, and until it runs, or
 * when the file is missing or unreadable, the getters return defaults. Each setter, synchronous or
 * Task-returning, saves right away and raises Changed after the file is written. Search histories
 * are kept most recent first and capped.
 */
using System.Globalization;
using System.Text.Json;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

/// <summary>
/// The user's settings, kept as JSON beside the session file (LocalApplicationData/QualeRen).
/// LoadAsync reads them once; every setter saves at once and raises Changed.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// Cap for each search history; a ninth distinct query drops the oldest.
    /// </summary>
    private const int HistoryLength = 8;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private Values _values = new();

    public SettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeRen");
        _path = Path.Combine(folder, "settings.json");
    }

    public event EventHandler? Changed;

    /// <summary>
    /// A code from UiText.Normalize; the system language until the user picks one.
    /// </summary>
    public string Language => UiText.Normalize(_values.Language ?? CultureInfo.CurrentUICulture.Name);
    /// <summary>
    /// True for any normalized code that begins with "zh".
    /// </summary>
    public bool IsChinese => Language.StartsWith("zh", StringComparison.Ordinal);
    public AppearancePreference Theme => _values.Theme;
    /// <summary>
    /// When no preferences are stored, each read returns a fresh default object, which is not
    /// saved.
    /// </summary>
    public LessonPreferences Lesson => _values.Lesson ?? new LessonPreferences();
    public IReadOnlyList<string> CatalogSearchHistory => _values.CatalogSearches;
    public IReadOnlyList<string> ForumSearchHistory => _values.ForumSearches;

    public bool NotificationsWhileRunning
    {
        get => _values.NotificationsWhileRunning;
        set { _values.NotificationsWhileRunning = value; Save(); }
    }

    /// <summary>
    /// A missing or unreadable file leaves the defaults.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_path)) return;
            await using var stream = File.OpenRead(_path);
            // A file holding only the JSON literal null resets to defaults instead of leaving a
            // null object.
            _values = await JsonSerializer.DeserializeAsync<Values>(stream, Json) ?? new Values();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public Task SetLanguageAsync(string language) { _values.Language = UiText.Normalize(language); return SaveAsync(); }
    public Task SetThemeAsync(AppearancePreference theme) { _values.Theme = theme; return SaveAsync(); }
    /// <summary>
    /// Stored only after Validated, so the file never holds unchecked preferences.
    /// </summary>
    public Task SetLessonAsync(LessonPreferences preferences) { _values.Lesson = preferences.Validated(); return SaveAsync(); }
    public Task SetLastSectionAsync(string sectionId) { _values.LastSection = sectionId; return SaveAsync(); }
    public Task RecordCatalogSearchAsync(string query) { Remember(_values.CatalogSearches, query); return SaveAsync(); }
    public Task RecordForumSearchAsync(string query) { Remember(_values.ForumSearches, query); return SaveAsync(); }

    /// <summary>
    /// Newest first, without repeats, at most HistoryLength entries; blank queries are not kept.
    /// </summary>
    private static void Remember(List<string> history, string query)
    {
        // A null query is treated as blank.
        var clean = (query ?? "").Trim();
        if (clean.Length == 0) return;
        // Matching ignores case and the new spelling wins: with ["Alpha", "beta"], recording "
        // BETA " gives ["BETA", "Alpha"].
        history.RemoveAll(item => string.Equals(item, clean, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, clean);
        // Trims to the cap: nine entries become eight by removing the last one.
        if (history.Count > HistoryLength) history.RemoveRange(HistoryLength, history.Count - HistoryLength);
    }

    /// <summary>
    /// Saving is synchronous, so the returned task has already finished.
    /// </summary>
    private Task SaveAsync()
    {
        Save();
        return Task.CompletedTask;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Writing to a side file and then moving it over the real one keeps the old settings whole
        // until the new bytes are complete.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(_values, Json));
        File.Move(temp, _path, true);
        // Raised on whichever thread made the change, after the file is replaced.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Values
    {
        public string? Language { get; set; }
        public AppearancePreference Theme { get; set; }
        public LessonPreferences? Lesson { get; set; }
        public bool NotificationsWhileRunning { get; set; }
        public string? LastSection { get; set; }
        public List<string> CatalogSearches { get; set; } = new();
        public List<string> ForumSearches { get; set; } = new();
    }
}
