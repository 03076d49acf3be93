/*
 * Wraps the list of messages returned for a read.
 */
namespace QualeRen.Windows.Models;

public sealed record DmReadResponse(List<DmMessage> Messages);
