using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

/// <summary>
/// The system-message inbox (notices from the site, not the encrypted direct messages). Unread is
/// the count the last reply reported, for the sidebar badge.
/// </summary>
public sealed class MessagesService
{
    private readonly ApiClient _api;

    public MessagesService(ApiClient api)
    {
        _api = api;
    }

    public int Unread { get; private set; }

    /// <summary>
    /// A null cursor asks for the newest page; a reply's NextCursor asks for the page after it.
    /// </summary>
    public async Task<MessagesResponse> GetAsync(string? cursor, CancellationToken cancellationToken = default)
    {
        var path = "api/messages" + (string.IsNullOrEmpty(cursor) ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
        var response = await _api.GetAsync<MessagesResponse>(path, cancellationToken) ?? new MessagesResponse();
        Unread = response.Unread;
        return response;
    }

    public async Task<bool> MarkAllReadAsync(CancellationToken cancellationToken = default)
    {
        var response = await _api.PostAsync<MarkMessagesReadResponse>("api/messages/read", null, cancellationToken);
        if (response?.Ok != true) return false;
        Unread = response.Unread;
        return true;
    }

    public async Task RefreshUnreadAsync()
    {
        await GetAsync(null);
    }

    /// <summary>
    /// Signed out: no inbox, no badge.
    /// </summary>
    public void Reset()
    {
        Unread = 0;
    }
}
