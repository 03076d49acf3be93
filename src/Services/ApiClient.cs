using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace QualeRen.Windows.Services;

/// <summary>
/// JSON over HTTP to the QualeRen API with a cookie session. Paths are relative to Origin; bodies
/// and replies use the web JSON defaults (camelCase). A non-success reply becomes ApiException with
/// the server's message.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// The API origin, without a trailing slash. QUALEREN_ORIGIN names another origin, such as a
    /// stand-in server on this machine.
    /// </summary>
    public static string Origin { get; } =
        Environment.GetEnvironmentVariable("QUALEREN_ORIGIN") is { Length: > 0 } origin ? origin.TrimEnd('/') : "https://qualeren.example";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly SettingsService _settings;
    private readonly CookieStore _cookieStore;
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;

    public ApiClient(SettingsService settings, CookieStore cookieStore)
    {
        _settings = settings;
        _cookieStore = cookieStore;
        foreach (var cookie in cookieStore.Load())
        {
            try { _cookies.Add(cookie); }
            catch (CookieException) { }
        }
        _http = new HttpClient(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = new Uri(Origin + "/") };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QualeRenWindows/1.0");
    }

    /// <summary>
    /// Raised when the server answers 401 to a session request: the session has ended.
    /// </summary>
    public event EventHandler? Unauthorized;

    public Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Get, path, null, true, cancellationToken);

    public Task<T?> PostAsync<T>(string path, object? body = null, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, path, Content(body), true, cancellationToken);

    public Task<T?> PatchAsync<T>(string path, object body, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Patch, path, Content(body), true, cancellationToken);

    public Task<T?> DeleteAsync<T>(string path, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Delete, path, null, true, cancellationToken);

    public Task<T?> PostMultipartAsync<T>(string path, MultipartFormDataContent content, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, path, content, true, cancellationToken);

    /// <summary>
    /// A request that carries the current password: its 401 means a wrong password, not an ended
    /// session, so it does not raise Unauthorized.
    /// </summary>
    public Task<T?> PostCredentialAsync<T>(string path, object body, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, path, Content(body), false, cancellationToken);

    /// <summary>
    /// Forgets the session cookies in memory and on disk.
    /// </summary>
    public void ClearSession()
    {
        foreach (Cookie cookie in _cookies.GetAllCookies()) cookie.Expired = true;
        _cookieStore.Clear();
    }

    public IEnumerable<Cookie> SessionCookies() => _cookies.GetCookies(new Uri(Origin + "/")).Cast<Cookie>();

    private static HttpContent? Content(object? body) => body is null ? null : JsonContent.Create(body, body.GetType(), null, Json);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content, bool session, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.TryAddWithoutValidation("Accept-Language", _settings.Language);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (response.Headers.Contains("Set-Cookie")) _cookieStore.Save(_cookies.GetAllCookies());
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            if (session && response.StatusCode == HttpStatusCode.Unauthorized) Unauthorized?.Invoke(this, EventArgs.Empty);
            throw new ApiException(response.StatusCode, ErrorMessage(text) ?? response.ReasonPhrase ?? response.StatusCode.ToString());
        }
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }

    /// <summary>
    /// The server's message from an error body { "error", "message" }, or null.
    /// </summary>
    private static string? ErrorMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            foreach (var name in new[] { "message", "error" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } message)
                    return message;
            }
        }
        catch (JsonException) { }
        return null;
    }
}

public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
