/*
 * Drives the catalog page. It loads catalog models once from the catalog service and keeps only
 * those with status ready or planned in a private list. It rebuilds the visible Items collection
 * from that list whenever the section, track, availability or search text changes, and rebuilds
 * Tracks for the current section alongside it. Navigation can lock the page to one sidebar
 * subject, which hides the discipline pills and stops resets from leaving that subject. Each
 * visible model becomes a CatalogItem with localized labels, the user's progress from the learning
 * service and a preview image, read from the offline library when bundled or otherwise built from
 * a web address.
 */
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace QualeRen.Windows.ViewModels;

public sealed class CatalogViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Set only by ConfigureSubjectFromNavigation; while true, ResetFilters keeps the current
    /// section and HeaderTitle shows that section's label.
    /// </summary>
    private bool _lockedToSidebarSubject;

    public ObservableCollection<CatalogTrackItemViewModel> Tracks { get; } = new();

    public CatalogViewModel(AppServices services)
    {
        _services = services;
        var lang = services.Settings.Language;
        L = new UiText(lang);
        // The synthetic "all" option comes first, ahead of one option per SectionCatalog entry;
        // SectionOption's constructor marks only the "all" option as selected.
        Sections = new ObservableCollection<SectionOption>(
            new[] { new SectionOption("all", L.AllDisciplines, "#A8801F") }.Concat(
                SectionCatalog.All.Select(section =>
                    new SectionOption(section.Id, SectionCatalog.Label(section.Id, lang), section.Color))));

        // ApplyFilter treats "ready" and "planned" as status restrictions; any other id, including
        // "all", lets both statuses through.
        Availability = new ObservableCollection<AvailabilityOption>
        {
            new("all", L.All), new("ready", L.Ready), new("planned", L.Planned)
        };
    }

    public UiText L { get; }
    public ObservableCollection<SectionOption> Sections { get; }
    public ObservableCollection<CatalogItem> Items { get; } = new();
    public ObservableCollection<AvailabilityOption> Availability { get; }

    private bool _loading;
    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    private bool _error;
    public bool HasError { get => _error; private set => Set(ref _error, value); }
    private string _errorMessage = "";
    public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    private int _total;
    public int TotalCount { get => _total; private set => Set(ref _total, value); }
    private int _shown;
    public int ShownCount { get => _shown; private set => Set(ref _shown, value); }

    /// <summary>
    /// Unfiltered working set of ready or planned models; filter passes only read from it, and only
    /// LoadAsync and RefreshCatalogAsync replace its contents.
    /// </summary>
    private readonly List<CatalogModelDto> _all = new();
    private string _section = "all";
    public string SelectedSection => _section;
    public bool ShowDisciplinePills => !_lockedToSidebarSubject;
    /// <summary>
    /// The chemistry lab card appears only in the "all" or "chemistry" section, and only with no
    /// search text and no active track filter.
    /// </summary>
    public bool ShowChemistryLabCard => (_section == "all" || _section == "chemistry") && string.IsNullOrWhiteSpace(_search) && string.IsNullOrWhiteSpace(_trackFilter);
    public bool HasTracks => Tracks.Count > 0;
    /// <summary>
    /// When locked to a subject, shows that subject's label, passing the generic catalog title as
    /// the fallback label.
    /// </summary>
    public string HeaderTitle => _lockedToSidebarSubject && _section != "all"
        ? SectionCatalog.Label(_section, _services.Settings.Language, L.CatalogTitle)
        : L.CatalogTitle;
    public string CountText => L.ResultsCount(ShownCount, TotalCount);
    public string TracksHeaderText => Tracks.Count > 0 ? $"{L.LearningTracksToggle} ({Tracks.Count})" : L.LearningTracksToggle;
    public bool IsSignedIn => _services.Auth.IsSignedIn;
    private string _trackFilter = "";
    public string ActiveTrackId => _trackFilter;

    private string _search = "";
    /// <summary>
    /// Refilters only when Set reports a real change, so assigning the same text again does no
    /// work.
    /// </summary>
    public string SearchText { get => _search; set { if (Set(ref _search, value)) ApplyFilter(); } }
    private string _availability = "all";
    public string SelectedAvailability
    {
        get => _availability;
        set { if (Set(ref _availability, value)) ApplyFilter(); }
    }

    /// <summary>
    /// Blank or null input returns the whole stored history with no limit; otherwise it returns at
    /// most 10 entries that contain the trimmed text, ignoring case.
    /// </summary>
    public IReadOnlyList<string> SearchSuggestions(string typed)
    {
        var history = _services.Settings.CatalogSearchHistory;
        var clean = (typed ?? "").Trim();
        return clean.Length == 0
            ? history
            : history.Where(item => item.Contains(clean, StringComparison.OrdinalIgnoreCase)).Take(10).ToArray();
    }

    public async Task RecordSearchAsync(string query)
    {
        await _services.Settings.RecordCatalogSearchAsync(query);
    }

    /// <summary>
    /// Unknown, null or blank subjects unlock the page and fall back to "all". It neither rebuilds
    /// tracks nor refilters, so Items and Tracks reflect the new section only after a later
    /// RebuildTracks and ApplyFilter, for example from LoadAsync.
    /// </summary>
    public void ConfigureSubjectFromNavigation(string? sidebarSubject)
    {
        if (!string.IsNullOrWhiteSpace(sidebarSubject) && SectionCatalog.All.Any(item => item.Id == sidebarSubject))
        {
            _lockedToSidebarSubject = true;
            _section = sidebarSubject;
        }
        else
        {
            _lockedToSidebarSubject = false;
            _section = "all";
        }

        foreach (var option in Sections)
            option.IsSelected = option.Id == _section;

        // Raised by hand because these computed properties read _section and
        // _lockedToSidebarSubject, which have no notifying setters.
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(ShowDisciplinePills));
        OnPropertyChanged(nameof(ShowChemistryLabCard));
    }

    /// <summary>
    /// With models already cached and force false, it skips the fetch and only refreshes learning
    /// state, tracks and the filter. Otherwise it fetches, shows the list before learning progress
    /// is loaded, then filters again so the progress labels appear. API errors show their message;
    /// any other exception, including the cancellation thrown here, shows the generic error text.
    /// </summary>
    public async Task LoadAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        if (_all.Count > 0 && !force)
        {
            await EnsureLearningAsync();
            RebuildTracks();
            ApplyFilter();
            return;
        }
        IsLoading = true;
        HasError = false;
        try
        {
            var models = await _services.Catalog.GetModelsAsync(force, cancellationToken);
            _all.Clear();
            _all.AddRange(models.Where((model) => model.Status is "ready" or "planned"));
            RebuildTracks();
            ApplyFilter();
            // Clearing the loading flag before the learning lookup lets the first list, still
            // without progress, show without waiting.
            IsLoading = false;
            await EnsureLearningAsync();
            cancellationToken.ThrowIfCancellationRequested();
            ApplyFilter();
        }
        catch (ApiException exception)
        {
            HasError = true;
            ErrorMessage = exception.Message;
        }
        catch (Exception)
        {
            HasError = true;
            ErrorMessage = L.Error;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Unlike LoadAsync, it sets no loading or error state and lets exceptions, including
    /// cancellation, reach the caller; the cached list is replaced only after the token check
    /// passes.
    /// </summary>
    public async Task RefreshCatalogAsync(CancellationToken token)
    {
        var models = await _services.Catalog.GetModelsAsync(cancellationToken: token);
        token.ThrowIfCancellationRequested();
        _all.Clear();
        _all.AddRange(models.Where((model) => model.Status is "ready" or "planned"));
        RebuildTracks();
        ApplyFilter();
    }

    /// <summary>
    /// Numbers the section's tracks from "01" in the order GetTracks returns them, so the third
    /// kept track gets "03". Meta joins discipline, level and model count with " · " and drops
    /// blank labels; a blank level gives "&lt;discipline&gt; · 4".
    /// </summary>
    private void RebuildTracks()
    {
        Tracks.Clear();
        var lang = _services.Settings.Language;
        var tracks = _services.Catalog.GetTracks()
            .Where((track) => _section == "all" || track.Discipline == _section)
            .ToArray();

        for (var index = 0; index < tracks.Length; index++)
        {
            var track = tracks[index];
            var disciplineLabel = SectionCatalog.Label(track.Discipline, lang);
            var levelLabel = Format.LevelLabel(track.Level, lang);
            var count = track.Models.Count;
            var meta = string.Join(" · ", new[] { disciplineLabel, levelLabel, $"{count}" }.Where(s => !string.IsNullOrWhiteSpace(s)));

            Tracks.Add(new CatalogTrackItemViewModel
            {
                Id = track.Id,
                Number = (index + 1).ToString("D2"),
                Title = track.Title,
                Summary = track.Summary,
                Meta = meta
            });
        }

        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(TracksHeaderText));
    }

    /// <summary>
    /// Also clears any track filter, and persists the section before rebuilding; the sidebar lock
    /// is left as it is.
    /// </summary>
    public async Task SelectSectionAsync(string id)
    {
        _section = id; _trackFilter = "";
        foreach (var option in Sections) option.IsSelected = option.Id == id;
        await _services.Settings.SetLastSectionAsync(id);
        RebuildTracks();
        ApplyFilter();
    }

    /// <summary>
    /// Passing the active track id again clears the filter, so one call both switches the filter on
    /// and off.
    /// </summary>
    public void ToggleTrackFilter(string trackId)
    {
        _trackFilter = _trackFilter == trackId ? "" : trackId;
        OnPropertyChanged(nameof(ActiveTrackId));
        ApplyFilter();
    }

    /// <summary>
    /// Writes the backing fields directly, bypassing the SearchText and SelectedAvailability
    /// setters, so no intermediate refilter runs and no change notification is raised for those two
    /// properties; the single ApplyFilter at the end rebuilds the list.
    /// </summary>
    public void ResetFilters()
    {
        _search = ""; _trackFilter = ""; _availability = "all";
        if (!_lockedToSidebarSubject)
        {
            _section = "all";
            foreach (var option in Sections) option.IsSelected = option.Id == "all";
        }
        RebuildTracks();
        ApplyFilter();
    }

    /// <summary>
    /// TotalCount applies only the section filter, while ShownCount applies every filter, giving
    /// for example ShownCount 3 against TotalCount 12 when a search narrows a 12-model section.
    /// Leading '#' characters are stripped, so "#optics" searches for "optics". Matching is a
    /// current-culture, case-insensitive substring test over title, English title, summary, track
    /// and tags.
    /// </summary>
    public void ApplyFilter()
    {
        var query = _search.Trim().TrimStart('#');
        var disciplineCount = _all.Count((m) => _section == "all" || m.Discipline == _section);
        TotalCount = disciplineCount;

        var visible = _all.Where((model) =>
            (_section == "all" || model.Discipline == _section) &&
            (string.IsNullOrEmpty(_trackFilter) || model.TrackId == _trackFilter) &&
            (_availability != "ready" || model.Status == "ready") &&
            (_availability != "planned" || model.Status == "planned") &&
            (query.Length == 0 || $"{model.Title} {model.English} {model.Summary} {model.Track} {string.Join(' ', model.Tags)}".Contains(query, StringComparison.CurrentCultureIgnoreCase))
        ).ToList();

        // Clearing and refilling means every pass creates fresh CatalogItem instances and starts
        // their preview loads again.
        Items.Clear();
        foreach (var model in visible) Items.Add(ToItem(model));
        ShownCount = Items.Count;
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(ShowChemistryLabCard));
        OnPropertyChanged(nameof(ActiveTrackId));
    }

    public bool CanOpenNow(CatalogItem item) => item.IsReady;

    /// <summary>
    /// Planned items return false without navigating; for ready items, navigation happens before
    /// the opened state is stored.
    /// </summary>
    public async Task<bool> OpenLessonAsync(CatalogItem item)
    {
        if (!CanOpenNow(item))
            return false;

        _services.Navigation.OpenLesson(item.Id);
        await _services.Learning.SetOpenedAsync(item.Id);
        return true;
    }

    /// <summary>
    /// The item flips only after the persisted call completes, so an exception leaves the item
    /// unchanged.
    /// </summary>
    public async Task ToggleCompletedAsync(CatalogItem item)
    {
        await _services.Learning.SetCompletedAsync(item.Id, !item.Completed);
        item.Completed = !item.Completed;
    }

    public async Task ToggleBookmarkAsync(CatalogItem item)
    {
        await _services.Learning.SetBookmarkedAsync(item.Id, !item.Bookmarked);
        item.Bookmarked = !item.Bookmarked;
    }

    /// <summary>
    /// Accepts only paths starting with '/', appends them to a fixed site origin and rejects any
    /// result whose host differs from that origin. Paths ending in ".svg" get an SvgImageSource;
    /// all others get a BitmapImage.
    /// </summary>
    private static ImageSource? TryPreview(string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || !relative.StartsWith('/')) return null;
        if (!Uri.TryCreate("https://qualeren.com" + relative, UriKind.Absolute, out var uri) || uri.Host != "qualeren.com") return null;

        if (uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(uri);
        return new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { UriSource = uri };
    }

    /// <summary>
    /// Reads the image from the offline library and assigns it to item.Preview once it has decoded.
    /// Missing or non-image resources and every exception are swallowed, leaving Preview null.
    /// </summary>
    private async Task LoadBundledPreviewAsync(CatalogItem item, string path)
    {
        try
        {
            var resource = await _services.Catalog.Offline.ReadAsync(OfflineLibrary.Origin + path, "GET");
            if (resource is null || !resource.Type.StartsWith("image/", StringComparison.Ordinal)) return;
            using var stream = new MemoryStream(resource.Bytes, false).AsRandomAccessStream();
            if (resource.Type == "image/svg+xml")
            {
                var image = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource();
                await image.SetSourceAsync(stream);
                item.Preview = image;
            }
            else
            {
                var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await image.SetSourceAsync(stream);
                item.Preview = image;
            }
        }
        catch { }
    }

    /// <summary>
    /// Initializes auth first, then reloads learning data only when none is loaded or it belongs to
    /// a different user, so a sign-in change between loads switches the progress source; when
    /// signed out, a null id is passed on.
    /// </summary>
    private async Task EnsureLearningAsync()
    {
        await _services.Auth.EnsureInitializedAsync();
        if (!_services.Learning.IsLoaded || _services.Learning.UserId != _services.Auth.CurrentUser?.Id)
            await _services.Learning.SwitchUserAsync(_services.Auth.CurrentUser?.Id);
    }

    /// <summary>
    /// isReady needs status "ready" and CatalogService.IsPlanned to be false. Progress label
    /// priority is completed, then saved, then started (any positive OpenedAt), else empty. The
    /// track badge prefers the title of the track with the matching id and falls back to the
    /// model's own track text.
    /// </summary>
    private CatalogItem ToItem(CatalogModelDto model)
    {
        var lang = _services.Settings.Language;
        var progress = _services.Learning.Find(model.Id);
        var isReady = !QualeRen.Windows.Services.CatalogService.IsPlanned(model) && model.Status == "ready";
        var progressText = progress == null ? ""
            : progress.Completed ? L.ProgressCompleted
            : progress.Bookmarked ? L.ProgressSaved
            : progress.OpenedAt > 0 ? L.ProgressStarted
            : "";
        var section = SectionCatalog.Label(model.Discipline, lang, model.Discipline);
        var level = Format.LevelLabel(model.Level, lang);
        var meta = string.Join(" · ", new[] { section, level }.Where(part => !string.IsNullOrWhiteSpace(part)));
        var track = _services.Catalog.GetTracks().FirstOrDefault(t => t.Id == model.TrackId)?.Title ?? model.Track;
        // Prefers the raster preview. A bundled path leaves Preview null, to be filled later; any
        // other path builds the preview from the web address at once.
        var rawPreview = !string.IsNullOrWhiteSpace(model.PreviewRaster) ? model.PreviewRaster : model.Preview;
        var isBundledPreview = _services.Catalog.Offline.HasResource(OfflineLibrary.Origin + rawPreview);
        var title = CatalogService.Title(model, lang);
        var item = new CatalogItem
        {
            Id = model.Id,
            Title = title,
            Summary = CatalogService.Summary(model, lang),
            Meta = meta,
            TrackBadge = track,
            LevelLabel = level,
            StatusLabel = _services.Catalog.HasBundledLesson(model) ? L.AvailableOffline : (isReady ? L.Ready : L.Planned),
            StatusBrush = isReady ? Brushes.Resource("GoldDeepBrush") : Brushes.Resource("MutedBrush"),
            SectionBrush = Brushes.FromHex(SectionCatalog.ColorOf(model.Discipline)),
            IsReady = isReady,
            CanOpen = isReady,
            Access = model.Access,
            SearchText = $"{model.Title} {model.English} {model.Summary} {string.Join(' ', model.Tags)}",
            ProgressLabel = progressText,
            Completed = progress?.Completed == true,
            Bookmarked = progress?.Bookmarked == true,
            CompletedLabel = L.ProgressCompleted,
            SavedLabel = L.SavedCourse,
            SaveLabel = L.SaveCourse,
            MarkCompleteLabel = L.MarkCompleted,
            MarkIncompleteLabel = L.MarkIncomplete,
            Monogram = Format.Initials(title),
            OpenLabel = isReady ? L.OpenLesson : L.Planned,
            Preview = isBundledPreview ? null : TryPreview(rawPreview)
        };
        // Not awaited, so the item is returned and added to Items before its bundled preview
        // arrives.
        if (isBundledPreview)
            _ = LoadBundledPreviewAsync(item, rawPreview!);
        return item;
    }
}
