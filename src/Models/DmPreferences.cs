/*
 * Mute and block flags for a peer, and whether sending is allowed.
 */
namespace QualeRen.Windows.Models;

public sealed record DmPreferences(bool Muted, bool Blocked, bool CanSend);
