/*
 * Manages a P-256 account key and the message keys derived from it. Create, Unlock or
 * ImportAccountKey yield the raw PKCS#8 private key, and each checks it against the published
 * SubjectPublicKeyInfo. Conversation turns that key and a peer's public key into a 32-byte AES
 * key, which Encrypt and Decrypt use with a caller-chosen associated-data string. Private key
 * bytes returned by these methods belong to the caller, who must zero them.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QualeRen.Windows.Services;

/// <summary>
/// DM end-to-end encryption.
///
/// P-256 keypair (PKCS#8 private key, SubjectPublicKeyInfo public key).
/// The conversation key is HKDF-SHA256(salt = 32 zero bytes, IKM = ECDH
/// shared secret, info = "qualeren-dm-v1|" + sorted(both usernames).joined("|"));
/// AES-256-GCM with a 12-byte nonce, tag appended to the ciphertext.
/// The long-term key is sealed under a key-wrapping key = PBKDF2-
/// HMAC-SHA256(passphrase.NFKC, 16-byte salt, 600 000, 32).
/// </summary>
public static class DmCrypto
{
    /// <summary>
    /// All fields are Base64 text except the iteration count; WrappedKey holds the GCM ciphertext
    /// with its 16-byte tag appended, and WrapIv holds the nonce.
    /// </summary>
    public sealed record SealedKey(
        string PublicKey, string WrappedKey, string WrapSalt, string WrapIv, int WrapIterations);
    public sealed record Envelope(string Iv, string Ciphertext);
    public sealed record Created(SealedKey Sealed, byte[] PrivateKey);

    /// <summary>
    /// Stored salts and iteration counts pass through here in Unlock, so out-of-range values are
    /// refused before PBKDF2 runs. NFKC normalization makes differently composed forms of the same
    /// passphrase derive the same key.
    /// </summary>
    private static byte[] WrapKey(string passphrase, byte[] salt, int iterations)
    {
        if (salt.Length != 16 || iterations is < 100_000 or > 5_000_000)
            throw new CryptographicException("Invalid key parameters");
        return Rfc2898DeriveBytes.Pbkdf2(
            passphrase.Normalize(NormalizationForm.FormKC),
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            32);
    }

    public static Created Create(string passphrase, string user)
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var salt = RandomNumberGenerator.GetBytes(16);
        var wrapKey = WrapKey(passphrase, salt, 600_000);
        var priv = key.ExportPkcs8PrivateKey();
        try
        {
            // The associated data binds the sealed key to the user name, so unwrapping it under
            // another name fails the GCM tag check.
            var envelope = Encrypt(priv, wrapKey, "qualeren-dm-key|" + user);
            return new Created(new SealedKey(
                Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                envelope.Ciphertext, Convert.ToBase64String(salt), envelope.Iv, 600_000), priv);
        }
        finally { CryptographicOperations.ZeroMemory(wrapKey); }
    }

    /// Re-wrap under a new passphrase (password change) after verifying the pair.
    public static SealedKey Rewrap(byte[] privateKey, string publicKey, string newPassphrase, string user)
    {
        // Checking the pair first means a private key is never sealed beside a public key it does
        // not match.
        VerifyPair(privateKey, publicKey);
        var salt = RandomNumberGenerator.GetBytes(16);
        var wrapKey = WrapKey(newPassphrase, salt, 600_000);
        try
        {
            var envelope = Encrypt(privateKey, wrapKey, "qualeren-dm-key|" + user);
            return new SealedKey(publicKey, envelope.Ciphertext,
                Convert.ToBase64String(salt), envelope.Iv, 600_000);
        }
        finally { CryptographicOperations.ZeroMemory(wrapKey); }
    }

    /// Imports a PKCS#8 account key after checking it against the public key.
    /// Caller zeroes the result.
    public static byte[] ImportAccountKey(string accountKeyPkcs8, string publicKey)
    {
        byte[] raw;
        // Base64 errors become CryptographicException, so callers catch one exception type for
        // every bad-key case.
        try { raw = Convert.FromBase64String(accountKeyPkcs8); }
        catch (FormatException e) { throw new CryptographicException("Malformed account PKCS#8 key.", e); }
        try
        {
            // On mismatch the decoded bytes are zeroed before the exception propagates.
            VerifyPair(raw, publicKey);
            return raw;
        }
        catch { CryptographicOperations.ZeroMemory(raw); throw; }
    }

    public static byte[] Unlock(SealedKey sealedKey, string passphrase, string user)
    {
        // A wrong passphrase gives a different wrap key, which surfaces as a tag failure in
        // Decrypt.
        var wrapKey = WrapKey(passphrase, Convert.FromBase64String(sealedKey.WrapSalt), sealedKey.WrapIterations);
        try
        {
            var priv = Decrypt(new Envelope(sealedKey.WrapIv, sealedKey.WrappedKey),
                wrapKey, "qualeren-dm-key|" + user);
            try
            {
                VerifyPair(priv, sealedKey.PublicKey);
                return priv;
            }
            catch { CryptographicOperations.ZeroMemory(priv); throw; }
        }
        finally { CryptographicOperations.ZeroMemory(wrapKey); }
    }

    public static void VerifyPair(byte[] privateKey, string publicKey)
    {
        // No curve is fixed at creation; the KeySize check below rejects keys that are not
        // 256-bit.
        using var k = ECDiffieHellman.Create();
        k.ImportPkcs8PrivateKey(privateKey, out var read);
        // A short read means the input had trailing bytes after the PKCS#8 structure.
        if (read != privateKey.Length || k.KeySize != 256)
            throw new CryptographicException("Mismatched key");
        var published = Convert.FromBase64String(publicKey);
        // Re-exporting the public half and comparing it with the published bytes proves that both
        // belong to one keypair.
        if (!CryptographicOperations.FixedTimeEquals(k.ExportSubjectPublicKeyInfo(), published))
            throw new CryptographicException("Mismatched key");
    }

    public static byte[] Conversation(byte[] privateKey, string mine, string peerPublic, string peerId)
    {
        // Conversation key = HKDF(ECDH(mine, theirs)), usernames symmetric.
        using var me = ECDiffieHellman.Create();
        using var them = ECDiffieHellman.Create();
        me.ImportPkcs8PrivateKey(privateKey, out _);
        var spki = Convert.FromBase64String(peerPublic);
        them.ImportSubjectPublicKeyInfo(spki, out var read);
        // Require a fully consumed 91-byte P-256 SubjectPublicKeyInfo, so
        // malformed keys are refused at import rather than during agreement.
        if (spki.Length != 91 || read != spki.Length || them.KeySize != 256)
            throw new CryptographicException("Invalid P-256 key");
        // The raw agreement is zeroed in the finally block once HKDF has consumed it.
        var shared = me.DeriveRawSecretAgreement(them.PublicKey);
        var parties = new[] { mine, peerId };
        // ECDH gives both sides the same secret, and ordinal sorting gives them the same info
        // string. For example, "bob" talking to "alice" and "alice" talking to "bob" both use
        // "qualeren-dm-v1|alice|bob".
        Array.Sort(parties, StringComparer.Ordinal);
        try
        {
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                shared,
                32,
                new byte[32],
                Encoding.UTF8.GetBytes("qualeren-dm-v1|" + string.Join("|", parties)));
        }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    public static Envelope Encrypt(byte[] plain, byte[] key, string aad)
    {
        // A fresh random nonce on each call keeps nonces from repeating under one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        // The key length picks the AES variant; the 32-byte keys used here give AES-256.
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, ct, tag, Encoding.UTF8.GetBytes(aad));
        // The body is the plaintext length plus 16: a 100-byte message yields a 116-byte body.
        return new Envelope(
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(ct.Concat(tag).ToArray()));
    }

    public static byte[] Decrypt(Envelope envelope, byte[] key, string aad)
    {
        var nonce = Convert.FromBase64String(envelope.Iv);
        var body = Convert.FromBase64String(envelope.Ciphertext);
        // A body must hold at least the 16-byte tag, and at most 7,800 bytes, so plaintext is
        // capped at 7,784 bytes.
        if (nonce.Length != 12 || body.Length is < 16 or > 7_800)
            throw new CryptographicException("Invalid envelope");
        var ct = new byte[body.Length - 16];
        var plain = new byte[ct.Length];
        using var gcm = new AesGcm(key, 16);
        // If the tag does not verify, Decrypt throws and no plaintext is returned.
        gcm.Decrypt(nonce, body.AsSpan(0, ct.Length), body.AsSpan(ct.Length),
            plain, Encoding.UTF8.GetBytes(aad));
        return plain;
    }

    // Safety number: 6 five-digit groups from the sorted-parties hash;
    // both members read the same.
    public static string Safety(string a, string b)
    {
        var parties = new[] { a, b };
        Array.Sort(parties, StringComparer.Ordinal);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parties)));
        // Each group reads 4 hash bytes at offset i*4 as a big-endian integer, takes it mod
        // 100,000 and zero-pads it, so 24 of the 32 bytes are used. For example, 0xFFFFFFFF
        // (4294967295) gives "67295".
        return string.Join(" ", Enumerable.Range(0, 6).Select(i =>
            (BinaryPrimitives.ReadUInt32BigEndian(hash.AsSpan(i * 4, 4)) % 100_000).ToString("D5")));
    }
}
