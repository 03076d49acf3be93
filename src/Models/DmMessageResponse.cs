/*
 * Wraps a single DmMessage as a response body.
 */
namespace QualeRen.Windows.Models;

public sealed record DmMessageResponse(DmMessage Message);
