/*
 * Immutable record of three optional strings, each defaulting to null.
 */
namespace QualeRen.Windows.Services;

public sealed record ComposeNavigationArgs(
    string? EditPostId = null,
    string? Kind = null,
    string? EditLanguage = null);
