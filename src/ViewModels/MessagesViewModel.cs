/*
 * Shows the signed-in user's system messages as a paged list and keeps the unread count and status
 * text in step with the messages service. LoadAsync always replaces the list with the first page.
 * LoadMoreAsync appends pages while the stored cursor is non-empty. Each message body is scanned
 * for its first link, which becomes the item's open target.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;
using QualeRen.Windows.Services;

namespace QualeRen.Windows.ViewModels;

public sealed class MessagesViewModel : ObservableObject
{
    private readonly AppServices _services;
    private bool _loading, _loadingMore, _hasError, _empty, _busy;
    /// <summary>
    /// A null or empty _cursor means there are no further pages, so HasMore is false until a load
    /// returns a cursor.
    /// </summary>
    private string _errorMessage = "", _status = "", _cursor;
    private int _unread;

    public MessagesViewModel(AppServices services)
    {
        _services = services;
        L = new UiText(services.Settings.Language);
        // The unread count starts from the service's cached value before any load.
        _unread = _services.Messages.Unread;
    }

    public UiText L { get; }
    public ObservableCollection<MessageItem> Messages { get; } = new();
    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    public bool IsLoadingMore { get => _loadingMore; private set => Set(ref _loadingMore, value); }
    public bool HasError { get => _hasError; private set => Set(ref _hasError, value); }
    public bool IsEmpty { get => _empty; private set => Set(ref _empty, value); }
    public bool IsBusy { get => _busy; private set => Set(ref _busy, value); }
    public string ErrorMessage { get => _errorMessage; private set => Set(ref _errorMessage, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public int Unread { get => _unread; private set => Set(ref _unread, value); }
    public bool IsSignedIn => _services.Auth.IsSignedIn;
    public bool HasMore => !string.IsNullOrEmpty(_cursor);
    public string UnreadText => L.MessagesUnread(Unread);
    public string MarkAllLabel => L.MarkAllRead;

    public async Task LoadAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        // A second call while a load is running returns at once instead of overlapping.
        if (IsLoading) return;
        IsLoading = true;
        HasError = false;
        ErrorMessage = "";
        Status = "";
        try
        {
            await _services.Auth.EnsureInitializedAsync();
            // For a signed-out user the list is cleared and IsEmpty is left false instead of being
            // set true. The return still runs finally.
            if (!_services.Auth.IsSignedIn) { Messages.Clear(); _cursor = ""; OnPropertyChanged(nameof(HasMore)); Unread = 0; IsEmpty = false; return; }
            // A null cursor asks for the first page, so a reload always starts over.
            var response = await _services.Messages.GetAsync(null, cancellationToken);
            Messages.Clear();
            foreach (var message in response.Messages) Messages.Add(ToItem(message));
            _cursor = response.NextCursor;
            Unread = _services.Messages.Unread;
            IsEmpty = Messages.Count == 0;
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(UnreadText));
        }
        catch (ApiException e) { HasError = true; ErrorMessage = e.Message; }
        catch (Exception) { HasError = true; ErrorMessage = L.MessagesErrorBody; }
        finally { IsLoading = false; }
    }

    public async Task LoadMoreAsync(CancellationToken cancellationToken = default)
    {
        // When a later page fails, HasError is set but the loaded messages and the old cursor
        // stay, so another call asks for the same page again.
        if (IsLoading || IsLoadingMore || !HasMore) return;
        IsLoadingMore = true;
        try
        {
            var response = await _services.Messages.GetAsync(_cursor, cancellationToken);
            foreach (var message in response.Messages) Messages.Add(ToItem(message));
            _cursor = response.NextCursor;
            Unread = _services.Messages.Unread;
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(UnreadText));
        }
        catch (ApiException e) { HasError = true; ErrorMessage = e.Message; }
        catch (Exception) { HasError = true; ErrorMessage = L.MessagesErrorBody; }
        finally { IsLoadingMore = false; }
    }

    public async Task<bool> MarkAllReadAsync(CancellationToken cancellationToken = default)
    {
        // Returns false with no request when busy, signed out or with nothing unread. Exceptions
        // are not caught here, but finally still clears IsBusy.
        if (IsBusy || !IsSignedIn || Unread == 0) return false;
        IsBusy = true;
        try
        {
            var success = await _services.Messages.MarkAllReadAsync(cancellationToken);
            if (success) { Unread = _services.Messages.Unread; Status = L.MarkedAllRead; OnPropertyChanged(nameof(UnreadText)); }
            else Status = L.MarkAllReadFailed;
            return success;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// This matches either an absolute https URL up to whitespace, a parenthesis, a quote or an
    /// angle bracket, or a site-relative path. The path can start with an optional zh or es segment
    /// and then point to a forum post with a 36-character hex and dash id, a vis page or a user
    /// page.
    /// </summary>
    private static readonly Regex UrlExtractor = new(
        "https://[^\\s)\"'<>]+|/(?:(?:zh|es)/)?(?:forum/posts/[0-9a-fA-F-]{36}|vis/[a-z][a-z0-9_]{1,63}|u/[A-Za-z0-9_-]{1,40})",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private MessageItem ToItem(MessageDto message)
    {
        Uri primaryLink = null;
        // Only the first match in the body is used, and a null body is treated as empty.
        var match = UrlExtractor.Match(message.Body ?? "");
        if (match.Success)
        {
            var raw = match.Value.TrimEnd('.', ',', ';', ':');
            // A relative path is joined to the fixed site origin. If TryCreate fails, primaryLink
            // stays null and the item has no link.
            if (raw.StartsWith('/')) Uri.TryCreate("https://qualeren.com" + raw, UriKind.Absolute, out primaryLink);
            else Uri.TryCreate(raw, UriKind.Absolute, out primaryLink);
        }
        return new MessageItem
        {
            Id = message.Id, Body = message.Body ?? "", TimeText = Format.RelativeTime(message.CreatedAt, _services.Settings.Language),
            PrimaryLink = primaryLink, LinkLabel = L.Open
        };
    }
}
