/*
 * Builds the signed-in user's profile page and learning library from the auth, learning, catalog
 * and message services. RefreshAsync is the one place that reloads everything. It loads the user,
 * matches each learning record to the catalog model it refers to, and sorts the records into
 * recent, saved and completed lists. Only the list for the selected tab is copied into
 * ActiveItems, which the view binds to. Sign-out, guest import and sync each change service state
 * first and then call RefreshAsync, so the page always reflects those results afterwards.
 */
using System.Collections.ObjectModel;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;

namespace QualeRen.Windows.ViewModels;

/// <summary>
/// One row in the library list, where Meta holds the localized progress text built in RefreshAsync.
/// </summary>
public sealed class LearningItem
{
    public required string ModelId { get; init; }
    public required string Title { get; init; }
    public required string Discipline { get; init; }
    public required string Meta { get; init; }
}

public sealed class MeViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _loading, _signedIn, _verified, _hasGuest;
    private string _status = "", _name = "", _handle = "", _handleLine = "", _uidText = "", _verificationTitle = "";
    /// <summary>
    /// Only "recent", "saved" or "completed" can be set through SelectLibraryTab, and the switches
    /// below treat anything else as recent.
    /// </summary>
    private string _libraryTab = "recent";
    /// <summary>
    /// These lists are filled only by RefreshAsync, and one record can sit in several of them at
    /// once.
    /// </summary>
    private readonly List<LearningItem> _recent = new();
    private readonly List<LearningItem> _saved = new();
    private readonly List<LearningItem> _completed = new();

    public MeViewModel(AppServices services)
    {
        _services = services;
        // The UI text is built from the language setting as read at construction.
        L = new UiText(services.Settings.Language);
    }

    /// <summary>
    /// This is a copy of whichever list the current tab selects, refilled by RebuildActiveLibrary.
    /// </summary>
    public ObservableCollection<LearningItem> ActiveItems { get; } = new();
    public UiText L { get; }
    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    public bool IsSignedIn { get => _signedIn; private set => Set(ref _signedIn, value); }
    public string Name { get => _name; private set => Set(ref _name, value); }
    public string Handle { get => _handle; private set => Set(ref _handle, value); }
    public string HandleLine { get => _handleLine; private set => Set(ref _handleLine, value); }
    public string UidText { get => _uidText; private set => Set(ref _uidText, value); }
    public bool IsVerified { get => _verified; set => Set(ref _verified, value); }
    public string VerificationTitle { get => _verificationTitle; set => Set(ref _verificationTitle, value); }
    public bool HasGuest { get => _hasGuest; private set => Set(ref _hasGuest, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string LibraryTab { get => _libraryTab; private set => Set(ref _libraryTab, value); }

    /// <summary>
    /// Computed properties have no setter to raise change notifications, so RefreshAsync raises
    /// them by hand once the lists are rebuilt.
    /// </summary>
    public int RecentCount => _recent.Count; public int SavedCount => _saved.Count; public int CompletedCount => _completed.Count;
    public int PendingCount => _services.Learning.PendingCount;
    public int SystemUnreadCount => _services.Messages.Unread;
    public string RecentTabLabel => $"{L.Recent} ({_recent.Count})";
    public string SavedTabLabel => $"{L.Saved} ({_saved.Count})";
    public string CompletedTabLabel => $"{L.Completed} ({_completed.Count})";
    /// <summary>
    /// An unknown tab falls back to the recent-list message, matching RebuildActiveLibrary.
    /// </summary>
    public string EmptyLibraryText => _libraryTab switch
    {
        "saved" => L.NoSaved,
        "completed" => L.NoCompleted,
        _ => L.NoRecent
    };

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        Status = "";
        try
        {
            // Auth must be initialized before CurrentUser is read, both for the learning identity
            // check and for the profile fields.
            await _services.Auth.EnsureInitializedAsync();
            // Ensure learning records match current identity.
            if (!_services.Learning.IsLoaded || _services.Learning.UserId != _services.Auth.CurrentUser?.Id)
                await _services.Learning.SwitchUserAsync(_services.Auth.CurrentUser?.Id);
            var user = _services.Auth.CurrentUser;
            // UidText appears only for a positive Uid: Uid 42 gives "UID 42", while Uid 0 or no
            // user gives "".
            IsSignedIn = user != null; Name = user?.Name ?? ""; Handle = user?.Handle ?? ""; HandleLine = !string.IsNullOrEmpty(user?.Handle) ? $"@{user.Handle}" : ""; UidText = user is { Uid: > 0 } ? $"UID {user.Uid}" : "";
            IsVerified = user?.Verified == true; VerificationTitle = user?.Verification ?? "";

            var lang = _services.Settings.Language;
            // A duplicate model Id makes ToDictionary throw, which ends up as the generic L.Error
            // status.
            var models = (await _services.Catalog.GetModelsAsync(cancellationToken: cancellationToken))
                .ToDictionary(m => m.Id, StringComparer.Ordinal);
            _recent.Clear(); _saved.Clear(); _completed.Clear();
            foreach (var record in _services.Learning.Records)
            {
                // A record whose model is missing from the catalog still shows, with its ModelId
                // as title and no discipline.
                var found = models.TryGetValue(record.ModelId, out var model);
                var title = found ? CatalogService.Title(model, lang) : record.ModelId;
                var discipline = found ? SectionCatalog.Label(model.Discipline, lang, "") : "";
                var opened = record.OpenedAt > 0 ? Format.Date(record.OpenedAt, lang) : "";
                // Meta is chosen in this order: completed, then saved, then started. A started
                // record with an open time gets the date appended, for example "Started · <date>".
                var meta = record.Completed ? L.ProgressCompleted : record.Bookmarked ? L.ProgressSaved : string.IsNullOrEmpty(opened) ? L.ProgressStarted : $"{L.ProgressStarted} · {opened}";
                var item = new LearningItem { ModelId = record.ModelId, Title = title, Discipline = discipline, Meta = meta };
                if (record.Completed) _completed.Add(item);
                if (record.Bookmarked) _saved.Add(item);
                // Only opened records go into recent, capped at the first 20 in the order of
                // Learning.Records.
                if (record.OpenedAt > 0 && _recent.Count < 20) _recent.Add(item);
            }
            RebuildActiveLibrary();
            HasGuest = _services.Learning.HasGuestRecords();
            // The pending-sync message takes precedence, and the sync error is shown only when
            // nothing is pending.
            if (_services.Learning.PendingCount > 0) Status = L.PendingSync(_services.Learning.PendingCount);
            else if (_services.Learning.HasSyncError) Status = L.SyncError;
            OnPropertyChanged(nameof(RecentCount)); OnPropertyChanged(nameof(SavedCount)); OnPropertyChanged(nameof(CompletedCount));
            OnPropertyChanged(nameof(RecentTabLabel)); OnPropertyChanged(nameof(SavedTabLabel)); OnPropertyChanged(nameof(CompletedTabLabel));
            OnPropertyChanged(nameof(PendingCount)); OnPropertyChanged(nameof(SystemUnreadCount)); OnPropertyChanged(nameof(EmptyLibraryText));
        }
        catch (ApiException e) { Status = e.Message; }
        catch (Exception) { Status = L.Error; }
        finally { IsLoading = false; }
    }

    public void SelectLibraryTab(string tab)
    {
        // Unknown tab names are ignored and the current tab is kept.
        if (tab is not ("recent" or "saved" or "completed")) return;
        LibraryTab = tab;
        RebuildActiveLibrary();
        OnPropertyChanged(nameof(EmptyLibraryText));
    }

    private void RebuildActiveLibrary()
    {
        ActiveItems.Clear();
        var source = _libraryTab switch { "saved" => _saved, "completed" => _completed, _ => _recent };
        foreach (var item in source) ActiveItems.Add(item);
    }

    /// <summary>
    /// Logout happens first so that RefreshAsync sees no user, and the learning records are
    /// switched to the anonymous set before the reload.
    /// </summary>
    public async Task SignOutAsync()
    {
        await _services.Auth.LogoutAsync();
        await _services.Learning.SwitchUserAsync(null);
        await RefreshAsync();
    }

    public async Task ImportGuestAsync()
    {
        var count = await _services.Learning.ImportGuestAsync();
        await RefreshAsync();
        // Status is set after RefreshAsync because that call clears Status at its start.
        Status = count > 0 ? L.GuestImportDone : L.GuestImportEmpty;
    }

    public async Task SyncNowAsync()
    {
        // Errors from the flush are not caught here and reach the caller before any refresh.
        await _services.Learning.FlushPendingAsync();
        await RefreshAsync();
    }
}
