using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

/// <summary>
/// Lesson progress (opened, completed, bookmarked), kept on disk in one slot per user beside the
/// settings file; the null user is the guest slot. A change applies locally at once and, for a
/// signed-in user, is queued as a PendingLearningChange until the server confirms it.
/// </summary>
public sealed class LearningService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly ApiClient _api;
    private readonly AuthService _auth;
    private readonly string _folder;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Slot _slot = new();

    public LearningService(ApiClient api, AuthService auth)
    {
        _api = api;
        _auth = auth;
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QualeRen", "learning");
    }

    public bool IsLoaded { get; private set; }
    public string? UserId { get; private set; }
    public int PendingCount => _slot.Pending.Count;
    public bool HasSyncError { get; private set; }

    /// <summary>
    /// Most recent activity first.
    /// </summary>
    public IReadOnlyList<LearningRecord> Records => _slot.Records.OrderByDescending(Latest).ToList();

    public LearningRecord? Find(string modelId) => _slot.Records.FirstOrDefault(record => record.ModelId == modelId);

    /// <summary>
    /// Opens the slot of this user; a signed-in user's queue is then sent and the server's records
    /// merged in.
    /// </summary>
    public async Task SwitchUserAsync(string? userId)
    {
        await _gate.WaitAsync();
        try
        {
            UserId = userId;
            _slot = Load(userId);
            IsLoaded = true;
            HasSyncError = false;
        }
        finally { _gate.Release(); }
        if (userId is null) return;
        await FlushPendingAsync();
        await PullAsync(userId);
    }

    public Task SetOpenedAsync(string modelId)
        => ChangeAsync(modelId, (record, at) => record.OpenedAt = at, new PendingLearningChange { Opened = true });

    public Task SetCompletedAsync(string modelId, bool completed)
        => ChangeAsync(modelId, (record, at) => (record.Completed, record.CompletedAt) = (completed, at), new PendingLearningChange { Completed = completed });

    public Task SetBookmarkedAsync(string modelId, bool bookmarked)
        => ChangeAsync(modelId, (record, at) => (record.Bookmarked, record.BookmarkedAt) = (bookmarked, at), new PendingLearningChange { Bookmarked = bookmarked });

    /// <summary>
    /// Sends the queue in order; the first failure stops it and sets HasSyncError, and the change
    /// stays queued for the next try.
    /// </summary>
    public async Task FlushPendingAsync()
    {
        var userId = UserId;
        // Only the signed-in account's own slot goes to the server.
        if (userId is null || _auth.CurrentUser?.Id != userId) return;
        await _gate.WaitAsync();
        try
        {
            while (_slot.Pending.Count > 0 && UserId == userId)
            {
                var response = await _api.PostAsync<LearningUpdateResponse>("api/learning", _slot.Pending[0]);
                if (UserId != userId) return;
                if (response?.UserId != userId) throw new InvalidDataException("The server answered for another account.");
                // A record cleared here meanwhile is not brought back by the server's echo.
                if (response.Record is { } record && Find(record.ModelId) is not null) Merge(FromDto(record));
                _slot.Pending.RemoveAt(0);
                Save();
            }
            HasSyncError = false;
        }
        catch (Exception error) when (IsSyncFailure(error)) { HasSyncError = true; }
        finally { _gate.Release(); }
    }

    public bool HasGuestRecords() => UserId is not null && Load(null).Records.Count > 0;

    /// <summary>
    /// Moves the guest slot's records into the signed-in user's slot and queues them for the
    /// server; returns how many records came over.
    /// </summary>
    public async Task<int> ImportGuestAsync()
    {
        if (UserId is null) return 0;
        var guest = Load(null);
        await ImportAsync(guest.Records);
        File.Delete(PathFor(null));
        return guest.Records.Count;
    }

    public string ExportJson() => JsonSerializer.Serialize(new Export { Records = Records.ToList() }, Json);

    /// <summary>
    /// Takes a file written by ExportJson; anything else throws InvalidDataException.
    /// </summary>
    public async Task<int> ImportJsonAsync(string json)
    {
        Export? export;
        try { export = JsonSerializer.Deserialize<Export>(json, Json); }
        catch (JsonException) { export = null; }
        if (export is not { Version: 1 } || export.Records.Any(record => !Helpers.UriPolicy.IsLessonId(record.ModelId)))
            throw new InvalidDataException("This file is not a QualeRen learning export.");
        await ImportAsync(export.Records);
        return export.Records.Count;
    }

    /// <summary>
    /// Forgets this slot's records; for a signed-in user the server's completed and saved flags are
    /// cleared too.
    /// </summary>
    public async Task ClearRecordsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (UserId is not null)
            {
                foreach (var record in _slot.Records.Where(record => record.Completed || record.Bookmarked))
                    _slot.Pending.Add(new PendingLearningChange { AccountId = UserId, ModelId = record.ModelId, At = at, Completed = false, Bookmarked = false });
            }
            _slot.Records.Clear();
            Save();
        }
        finally { _gate.Release(); }
        await FlushPendingAsync();
    }

    private async Task ChangeAsync(string modelId, Action<LearningRecord, long> apply, PendingLearningChange change)
    {
        await _gate.WaitAsync();
        try
        {
            var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            apply(FindOrAdd(modelId), at);
            if (UserId is not null)
            {
                change.AccountId = UserId;
                change.ModelId = modelId;
                change.At = at;
                _slot.Pending.Add(change);
            }
            Save();
        }
        finally { _gate.Release(); }
        await FlushPendingAsync();
    }

    /// <summary>
    /// Merges records in and, for a signed-in user, queues each flag with its own time.
    /// </summary>
    private async Task ImportAsync(IEnumerable<LearningRecord> records)
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var record in records)
            {
                Merge(record);
                if (UserId is null) continue;
                if (record.OpenedAt > 0) _slot.Pending.Add(new PendingLearningChange { AccountId = UserId, ModelId = record.ModelId, At = record.OpenedAt, Opened = true });
                if (record.CompletedAt > 0) _slot.Pending.Add(new PendingLearningChange { AccountId = UserId, ModelId = record.ModelId, At = record.CompletedAt, Completed = record.Completed });
                if (record.BookmarkedAt > 0) _slot.Pending.Add(new PendingLearningChange { AccountId = UserId, ModelId = record.ModelId, At = record.BookmarkedAt, Bookmarked = record.Bookmarked });
            }
            Save();
        }
        finally { _gate.Release(); }
        await FlushPendingAsync();
    }

    private async Task PullAsync(string userId)
    {
        await _gate.WaitAsync();
        try
        {
            var response = await _api.GetAsync<LearningRecordsResponse>("api/learning");
            if (UserId != userId || response?.UserId != userId) return;
            foreach (var record in response.Records) Merge(FromDto(record));
            Save();
        }
        catch (Exception error) when (IsSyncFailure(error)) { HasSyncError = true; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Opened keeps the later time; each flag keeps the value of its later change.
    /// </summary>
    private void Merge(LearningRecord source)
    {
        var record = FindOrAdd(source.ModelId);
        record.OpenedAt = Math.Max(record.OpenedAt, source.OpenedAt);
        if (source.CompletedAt >= record.CompletedAt) (record.Completed, record.CompletedAt) = (source.Completed, source.CompletedAt);
        if (source.BookmarkedAt >= record.BookmarkedAt) (record.Bookmarked, record.BookmarkedAt) = (source.Bookmarked, source.BookmarkedAt);
    }

    private LearningRecord FindOrAdd(string modelId)
    {
        if (Find(modelId) is { } record) return record;
        record = new LearningRecord { ModelId = modelId };
        _slot.Records.Add(record);
        return record;
    }

    private static LearningRecord FromDto(LearningRecordDto dto) => new()
    {
        ModelId = dto.ModelId, OpenedAt = dto.OpenedAt, Completed = dto.Completed,
        CompletedAt = dto.CompletedAt, Bookmarked = dto.Bookmarked, BookmarkedAt = dto.BookmarkedAt
    };

    private static long Latest(LearningRecord record) => Math.Max(record.OpenedAt, Math.Max(record.CompletedAt, record.BookmarkedAt));

    private static bool IsSyncFailure(Exception error) => error is ApiException or HttpRequestException or IOException
        or InvalidDataException or JsonException or OperationCanceledException;

    private string PathFor(string? userId) => Path.Combine(_folder, userId is null
        ? "guest.json"
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))).ToLowerInvariant() + ".json");

    private Slot Load(string? userId)
    {
        try
        {
            var path = PathFor(userId);
            return File.Exists(path) ? JsonSerializer.Deserialize<Slot>(File.ReadAllBytes(path), Json) ?? new Slot() : new Slot();
        }
        catch (JsonException) { return new Slot(); }
    }

    private void Save()
    {
        Directory.CreateDirectory(_folder);
        var path = PathFor(UserId);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(_slot, Json));
        File.Move(path + ".tmp", path, true);
    }

    private sealed class Slot
    {
        public List<LearningRecord> Records { get; set; } = new();
        public List<PendingLearningChange> Pending { get; set; } = new();
    }

    private sealed class Export
    {
        public int Version { get; set; } = 1;
        public List<LearningRecord> Records { get; set; } = new();
    }
}
