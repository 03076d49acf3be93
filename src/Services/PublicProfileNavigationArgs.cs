/*
 * Record pairing a required handle with optional author and friend hints.
 */
using QualeRen.Windows.Models;

namespace QualeRen.Windows.Services;

public sealed record PublicProfileNavigationArgs(
    string Handle,
    AuthorDto? AuthorHint = null,
    FriendCardDto? FriendHint = null);
