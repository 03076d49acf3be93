namespace QualeRen.Windows.Services;

/// <summary>
/// How a password sign-in ended: signed in, or waiting for the code mailed for a new device.
/// </summary>
public enum LoginOutcome
{
    SignedIn,
    NewDevice
}

/// <summary>
/// Sent and MaskedEmail describe the new-device code; a completed sign-in carries no address.
/// </summary>
public sealed record LoginResult(LoginOutcome Outcome, bool Sent, string? MaskedEmail);

/// <summary>
/// A Google sign-in started on this device and approved in the browser. ExpiresAt is in Unix
/// milliseconds.
/// </summary>
public sealed class GoogleSignInRequest
{
    public string Request { get; init; } = "";
    public string Verifier { get; init; } = "";
    public string Code { get; init; } = "";
    public long ExpiresAt { get; init; }
    public Uri BrowserUri { get; init; } = null!;
}

public enum GooglePollState
{
    Pending,
    Ready,
    Expired
}
