/*
 * One open thread: the peer and optional key, messages, key map, preferences, a Now value and a
 * Self flag.
 */
namespace QualeRen.Windows.Models;

public sealed record DmThread(
    DmPeer Peer,
    DmPublicKey? PeerKey,
    List<DmMessage> Messages,
    Dictionary<string, string> Keys,
    DmPreferences Preferences,
    long Now,
    bool Self);
