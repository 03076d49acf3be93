/*
 * The inbox: a list of conversations plus a string-to-string key map.
 */
namespace QualeRen.Windows.Models;

public sealed record DmInbox(
    List<DmConversation> Conversations,
    Dictionary<string, string> Keys);
