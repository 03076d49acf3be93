/*
 * Immutable positional records for direct-message data exchanged with the server: wrapped key
 * material, peers, public keys and encrypted messages.
 */
using QualeRen.Windows.Services;

namespace QualeRen.Windows.Models;

/// <summary>Server handoff for a sealed wrapped DM private key.</summary>
public sealed record DmKey(
    string Id,
    string PublicKey,
    string WrappedKey,
    string WrapSalt,
    string WrapIv,
    int WrapIterations,
    string? WrapMode = null,
    string? AccountKeyPkcs8 = null
)
{
    /// <summary>
    /// Builds a fresh SealedKey on each read from the five wrap fields; WrapMode and
    /// AccountKeyPkcs8 are not carried over.
    /// </summary>
    public DmCrypto.SealedKey Sealed =>
        new(PublicKey, WrappedKey, WrapSalt, WrapIv, WrapIterations);
}

public sealed record DmKeyResponse(DmKey Key);

public sealed record DmNudgeResponse(bool Ok, bool Ready = false);

public sealed record DmPeer(string Id, string Name, string Handle, string AvatarUrl);

public sealed record DmPublicKey(string Id, string PublicKey);

/// <summary>
/// ReadAt, EditedAt and WithdrawnAt are nullable, so null marks an absent timestamp, unlike
/// CreatedAt.
/// </summary>
public sealed record DmMessage(
    string Id,
    bool Mine,
    string SenderKeyId,
    string RecipientKeyId,
    string Iv,
    string Ciphertext,
    long CreatedAt,
    long? ReadAt,
    long? EditedAt,
    long? WithdrawnAt
);
