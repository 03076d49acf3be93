/*
 * A reply reference: the replied message's id and a quoted excerpt of it.
 */
namespace QualeRen.Windows.Models;

public sealed record DmReply(string Id, string Quote);
