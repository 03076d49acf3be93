/*
 * Tracks the signed-in account, its unread count and its tracking flag by probing the server's
 * session endpoint, and raises SessionChanged and UnreadChanged when they change. Login,
 * registration and Google client sign-in apply any returned user right away, then confirm it
 * through RefreshAsync(true). A session generation counter is bumped on every sign-in and
 * sign-out. Async probes compare it after awaiting, so results for a superseded session are
 * dropped. RefreshAsync is serialised by a one-slot semaphore. A 401/403 resolves to signed out,
 * while connectivity-type failures leave state alone and flag the refresh as failed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using QualeRen.Windows.Helpers;
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed class AuthService
{
    private readonly ApiClient _api;
    private readonly SettingsService _settings;
    private bool _initialized;
    /// <summary>
    /// Bumped by login, registration and MarkSignedOut. Probes capture it before their first await
    /// and return without touching state if it changed, so an old response never overwrites a newer
    /// session.
    /// </summary>
    private int _sessionGeneration;
    /// <summary>
    /// Only RefreshAsync takes this gate, so at most one full session probe runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public AuthService(ApiClient api, SettingsService settings)
    {
        _api = api;
        _settings = settings;
        // An unauthorized signal from the API client clears local account state immediately, with
        // no server round trip.
        _api.Unauthorized += (_, _) => MarkSignedOut();
    }

    public event EventHandler? SessionChanged;
    public event EventHandler? UnreadChanged;
    public UserDto? CurrentUser { get; private set; }
    public int Unread { get; private set; }
    public bool IsSignedIn => CurrentUser is not null;
    public bool TrackingEnabled { get; private set; }
    public bool HasInitialized => _initialized;
    public bool LastRefreshFailed { get; private set; }

    private string Locale
    {
        get
        {
            // "zh" and "es" are used as-is; any other language falls back on IsChinese, so "fr"
            // with IsChinese false gives "en".
            return _settings.Language is "zh" or "es"
                ? _settings.Language
                : _settings.IsChinese ? "zh" : "en";
        }
    }

    private string Pick(string en, string zh, string es) => Locale switch
    {
        "zh" => zh,
        "es" => es,
        _ => en
    };

    /// <summary>
    /// These count as transient failures that callers swallow or treat as retryable. Any other
    /// exception type propagates. ApiException is included, so non-auth server errors are also
    /// treated as transient.
    /// </summary>
    private static bool IsRefreshFailure(Exception error) => error is ApiException or HttpRequestException
        or IOException or UnauthorizedAccessException or OperationCanceledException;

    /// <summary>Transient read for chrome such as the tray: updates unread / feature flags from the
    /// session probe. Does not take the refresh gate, so slowness here never affects sign-in.</summary>
    public async Task RefreshUnreadAsync()
    {
        // Both the account and the generation are captured before the await so the result can be
        // checked against them afterwards.
        var account = CurrentUser?.Id;
        var generation
            = _sessionGeneration;
        if (account is null) return;
        try
        {
            var session = await _api.GetAsync<SessionResponse>("api/auth/session");
            // A sign-out or a different sign-in happened while the request was in flight, so the
            // response is discarded.
            if (_sessionGeneration != generation || CurrentUser?.Id != account)
                return;
            // A null response or a different user id means the server no longer holds this
            // session, so local state is signed out.
            if (session?.User?.Id != account)
            {
                MarkSignedOut();
                return;
            }
            Unread = session.Unread;
            var tracking = session.Features?.Tracking ?? false;
            // SessionChanged fires only when the tracking flag flips; UnreadChanged fires on every
            // successful probe.
            if (TrackingEnabled != tracking)
            {
                TrackingEnabled = tracking;
                SessionChanged?.Invoke(this, EventArgs.Empty);
            }
            UnreadChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (IsRefreshFailure(error)) { }
    }

    public async Task EnsureInitializedAsync()
    {
        // Skips the probe only when a previous one resolved and the last attempt did not fail.
        if (_initialized && !LastRefreshFailed) return;
        await RefreshAsync();
    }

    /// <summary>Probe the session and update account state. Retryable: a failed/unreachable probe
    /// does not mark the session initialized, so the next call re-probes (used for the Refresh button
    /// and login recovery). Serialised so a slow startup probe can never race (and clobber) a
    /// fresh-login refresh.</summary>
    public async Task RefreshAsync(bool force = false)
    {
        // Fast path that avoids queuing on the gate when the session is already resolved.
        if (_initialized && !force) return;
        // Captured before waiting so a sign-in or sign-out that happens while this call is queued
        // cancels it.
        var generation = _sessionGeneration;
        await _refreshGate.WaitAsync();
        try
        {
            // Re-checked after acquiring the gate, because state may have changed while waiting.
            if (_sessionGeneration != generation) return;
            if (_initialized && !force) return; // an in-flight probe already resolved the session

            var session = await _api.GetAsync<SessionResponse>("api/auth/session");
            if (_sessionGeneration != generation) return;
            CurrentUser = session?.User;
            // Tracking can only be on when a user is present, whatever the server's feature flag
            // says.
            TrackingEnabled = CurrentUser is not null && (session?.Features?.Tracking ?? false);
            Unread = session?.Unread ?? 0;
            LastRefreshFailed = false;
            _initialized = true; // resolved (signed in or not)
            SessionChanged?.Invoke(this, EventArgs.Empty);
            UnreadChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException error) when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The server answered definitively, so the session resolves to signed out. Unlike
            // MarkSignedOut, this path neither bumps the generation nor raises UnreadChanged.
            if (_sessionGeneration != generation) return;
            CurrentUser = null;
            TrackingEnabled = false;
            Unread = 0;
            LastRefreshFailed = false;
            _initialized = true;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (IsRefreshFailure(error))
        {
            if (_sessionGeneration != generation) return;
            // Connection problem, not an auth state. Leave the UI untouched and stay un-initialized so
            // a later call re-probes; never log the user out over a flaky network.
            LastRefreshFailed = true;
            _initialized = false;
        }
        finally { _refreshGate.Release(); }
    }

    public async Task<LoginResult> LoginAsync(string email, string password, string? deviceCode = null,
        CancellationToken cancellationToken = default)
    {
        // The device code is sent, trimmed, only when it is non-blank.
        object body = string.IsNullOrWhiteSpace(deviceCode)
            ? new { email, password }
            : new { email, password, deviceCode = deviceCode.Trim() };
        var response = await _api.PostAsync<LoginResponse>("api/auth/login", body, cancellationToken);
        // The server wants device verification, so no state changes. Sent is true only when the
        // server explicitly reports true.
        if (response is { DeviceVerification: true })
            return new LoginResult(LoginOutcome.NewDevice, response.Sent == true, response.Email);

        // Apply the returned user synchronously so the UI leaves the login page before any async work.
        if (response?.User is { } user)
        {
            // The bump makes probes that started before this login discard their results.
            _sessionGeneration++;
            CurrentUser = user;
            // Tracking stays off until the confirming probe reads the real flag.
            TrackingEnabled = false;
            _initialized = true;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
        await RefreshAsync(true); // confirm the session independently (tracking flag, unread, rights)

        // The confirming probe cleared the user (401/403). A network failure in the probe leaves
        // the login's user in place, so sign-in still succeeds.
        if (CurrentUser is null)
            throw new ApiException(HttpStatusCode.Unauthorized,
                Pick("Sign-in did not establish a session. Try again.",
                    "登录没有建立会话，请重试。",
                    "El inicio de sesión no estableció una sesión. Inténtalo de nuevo."));
        return new LoginResult(LoginOutcome.SignedIn, true, null);
    }

    public async Task<HandleCheckResponse?> CheckHandleAsync(string handle, CancellationToken cancellationToken = default)
    {
        // All leading '@' are removed, so "  @@ann " becomes "ann". Blank input returns null
        // without a request.
        var clean = (handle ?? "").Trim().TrimStart('@');
        if (clean.Length == 0) return null;
        return await _api.GetAsync<HandleCheckResponse>(
            "api/auth/handle?handle=" + Uri.EscapeDataString(clean), cancellationToken);
    }

    public async Task<RegisterCodeResponse> SendRegistrationCodeAsync(string email, string name, string handle,
        CancellationToken cancellationToken = default)
    {
        // The email is lower-cased and trimmed so that this call, verification and registration
        // send the same address.
        var response = await _api.PostAsync<RegisterCodeResponse>("api/auth/register-code", new
        {
            email = email.Trim().ToLowerInvariant(),
            name = name.Trim(),
            handle = handle.Trim().TrimStart('@')
        }, cancellationToken);
        // A null response, or an Ok of false or null, is reported as BadGateway.
        if (response?.Ok != true)
            throw new ApiException(HttpStatusCode.BadGateway,
                Pick("Could not send the verification code.", "验证邮件发送失败。", "No se pudo enviar el código de verificación."));
        return response;
    }

    public async Task VerifyRegistrationCodeAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        var response = await _api.PostAsync<RegisterCodeResponse>("api/auth/verify-code", new
        {
            email = email.Trim().ToLowerInvariant(),
            code = code.Trim()
        }, cancellationToken);
        // A null response, or an Ok of false or null, is reported as BadRequest.
        if (response?.Ok != true)
            throw new ApiException(HttpStatusCode.BadRequest,
                Pick("That verification code is not valid.", "验证码不正确。", "El código de verificación no es válido."));
    }

    public async Task<UserDto> RegisterAsync(string email, string password, string name, string handle, string code,
        string? birthDate, string? gender, bool foldEarlier, bool enablePersonalization,
        CancellationToken cancellationToken = default)
    {
        // Blank birth date and gender are sent as null. The password is sent exactly as typed.
        var response = await _api.PostAsync<LoginResponse>("api/auth/register", new
        {
            email = email.Trim().ToLowerInvariant(),
            password,
            name = name.Trim(),
            handle = handle.Trim().TrimStart('@'),
            code = code.Trim(),
            birthDate = string.IsNullOrWhiteSpace(birthDate) ? null : birthDate.Trim(),
            gender = string.IsNullOrWhiteSpace(gender) ? null : gender.Trim(),
            foldEarlier,
            enablePersonalization
        }, cancellationToken);
        // Apply the returned account synchronously so the UI can leave the add-account page
        // before the confirming probe completes.
        if (response?.User is { } user)
        {
            _sessionGeneration++;
            CurrentUser = user;
            TrackingEnabled = false;
            _initialized = true;
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
        await RefreshAsync(true);

        // Only a 401/403 from the confirming probe clears the user. In that case the account may
        // exist while this client has no session.
        if (CurrentUser is null)
            throw new ApiException(HttpStatusCode.Unauthorized,
                Pick("Account registration did not establish a session.",
                    "注册未建立会话，请尝试登录。",
                    "El registro no estableció una sesión."));
        return CurrentUser;
    }

    public async Task LogoutAsync()
    {
        // Transient logout errors are ignored so local sign-out always proceeds. The try/finally
        // runs MarkSignedOut even if ClearSession throws.
        try { await _api.PostAsync<SessionResponse>("api/auth/logout"); }
        catch (Exception error) when (IsRefreshFailure(error)) { }
        try { _api.ClearSession(); }
        finally { MarkSignedOut(); }
    }

    public void MarkSignedOut()
    {
        // Always bumped, even when already signed out, so any in-flight probe is invalidated.
        _sessionGeneration++;
        // Captured before clearing so that SessionChanged fires only on an actual transition.
        var changed = CurrentUser is not null;
        var account = CurrentUser?.Id;
        CurrentUser = null;
        TrackingEnabled = false;
        if (account is not null)
        {
            // Forget is called with the departing account id; file errors are ignored so sign-out
            // still completes.
            try { DmVault.Forget(account); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Unread = 0;
        UnreadChanged?.Invoke(this, EventArgs.Empty);
        if (changed) SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<GoogleSignInRequest> StartGoogleAsync(CancellationToken cancellationToken = default)
    {
        // S256 proof key pair: 64 random bytes encode to an 86-character verifier, and the 32-byte
        // SHA-256 of its UTF-8 bytes encodes to a 43-character challenge. Only the challenge is
        // sent here; the verifier is kept for polling.
        var bytes = RandomNumberGenerator.GetBytes(64);
        var verifier = Base64Url(bytes);
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        var response = await _api.PostAsync<GoogleStartResponse>(
            "api/auth/client/start", new { challenge, device = "Windows" }, cancellationToken);
        // Both the request id and the display code are required to continue.
        if (response is null || string.IsNullOrEmpty(response.Request) || string.IsNullOrEmpty(response.Code))
            throw new ApiException(HttpStatusCode.BadGateway,
                Pick("Google sign-in could not be started.",
                    "无法开始 Google 登录。",
                    "No se pudo iniciar el acceso con Google."));
        // The request id is escaped, and Locale selects the browser page language.
        var browserUri = new Uri($"{ApiClient.Origin}/api/auth/client/browser?request={Uri.EscapeDataString(response.Request)}&locale={Locale}");
        return new GoogleSignInRequest
        {
            Request = response.Request,
            Verifier = verifier,
            Code = response.Code,
            ExpiresAt = response.ExpiresAt,
            BrowserUri = browserUri
        };
    }

    public async Task<GooglePollState> PollGoogleAsync(GoogleSignInRequest request,
        CancellationToken cancellationToken = default)
    {
        // ExpiresAt is in Unix milliseconds. A value of zero or below skips the local expiry check
        // and leaves expiry to the server.
        if (request.ExpiresAt > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > request.ExpiresAt)
            return GooglePollState.Expired;
        try
        {
            var response = await _api.PostAsync<GooglePollResponse>(
                "api/auth/client/poll", new { request = request.Request, verifier = request.Verifier }, cancellationToken);
            // Ready is returned whatever the confirming probe resolved, so IsSignedIn must be
            // checked afterwards. Any other state, including a null response, counts as Pending.
            if (response?.State == "ready")
            {
                await RefreshAsync(true);
                return GooglePollState.Ready;
            }
            return GooglePollState.Pending;
        }
        catch (ApiException error)
            when (error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Gone)
        {
            // A 401 or 410 from polling means the request is no longer usable. Other errors
            // propagate to the caller.
            return GooglePollState.Expired;
        }
    }

    private static string Base64Url(byte[] bytes)
    {
        // Produces base64url without padding, for example "a+b/c==" becomes "a-b_c".
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
