/*
 * One inbox row: the peer, latest message, unread count, and mute and block flags.
 */
namespace QualeRen.Windows.Models;

public sealed record DmConversation(
    DmPeer Peer,
    DmMessage Last,
    int Unread,
    bool Muted,
    bool Blocked);
