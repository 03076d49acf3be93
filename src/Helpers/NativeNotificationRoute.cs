namespace QualeRen.Windows.Helpers;

/// <summary>
/// Owns the shared notification-action protocol. The wire values are
/// deliberately separate from navigation destinations: only these explicit values
/// may be converted into a navigation destination.
/// </summary>
public static class NativeNotificationRoute
{
    /// <summary>
    /// Accepts only the two known channels and throws on any other value, so unknown channels never
    /// reach the wire.
    /// </summary>
    public static string Encode(string channel) => channel switch
    {
        "direct" => "direct",
        "system" => "system",
        _ => throw new System.ArgumentException("Unknown notification channel.", nameof(channel))
    };

    /// <summary>
    /// An unknown wire value gives null and not a default destination.
    /// </summary>
    public static NativeNotificationDestination? Decode(string destination) => destination switch
    {
        "direct" => NativeNotificationDestination.Direct,
        "system" => NativeNotificationDestination.System,
        _ => null
    };
}
