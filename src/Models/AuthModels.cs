namespace QualeRen.Windows.Models;

public sealed class SessionResponse
{
    /// <summary>
    /// Null for a guest.
    /// </summary>
    public UserDto? User { get; set; }
    public int Unread { get; set; }
    public SessionFeaturesDto? Features { get; set; }
}

public sealed class SessionFeaturesDto
{
    public bool Tracking { get; set; }
}

public sealed class LoginResponse
{
    public UserDto? User { get; set; }
    /// <summary>
    /// True when the sign-in waits for the code mailed for a new device.
    /// </summary>
    public bool DeviceVerification { get; set; }
    public bool? Sent { get; set; }
    /// <summary>
    /// The masked address the device code went to.
    /// </summary>
    public string? Email { get; set; }
}

public sealed class UserDto
{
    public string Id { get; set; } = "";
    public int Uid { get; set; }
    public string Name { get; set; } = "";
    public string? Handle { get; set; }
    public string Email { get; set; } = "";
    public bool? EmailVerified { get; set; }
    public bool? HasPassword { get; set; }
    public bool Verified { get; set; }
    public string? Verification { get; set; }
    public string? Locale { get; set; }
    public bool? FriendSearchHidden { get; set; }
    public bool? HideOtherLanguage { get; set; }
}
