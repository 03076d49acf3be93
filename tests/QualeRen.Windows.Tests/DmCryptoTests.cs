/*
 * Unit tests of DmCrypto with no server involved. They cover sealing a private key under a
 * passphrase bound to a user name, deriving one shared conversation key from two key pairs,
 * encryption bound to a message id, and rewrapping a key under a new passphrase. Failures surface
 * as CryptographicException or a subtype, hence ThrowsAny.
 */
using System.Security.Cryptography;
using System.Text;
using QualeRen.Windows.Services;
using Xunit;

namespace QualeRen.Windows.Tests;

public class DmCryptoTests
{
    [Fact]
    public void CreatedKeyUnlocksOnlyWithItsPassphraseAndUser()
    {
        var created = DmCrypto.Create("correct horse", "alice");

        // The sealed key opens only when both the passphrase and the user name match those given
        // at creation.
        Assert.Equal(created.PrivateKey, DmCrypto.Unlock(created.Sealed, "correct horse", "alice"));
        Assert.ThrowsAny<CryptographicException>(() => DmCrypto.Unlock(created.Sealed, "wrong horse", "alice"));
        Assert.ThrowsAny<CryptographicException>(() => DmCrypto.Unlock(created.Sealed, "correct horse", "bob"));
    }

    [Fact]
    public void BothPartiesDeriveTheSameConversationKey()
    {
        var alice = DmCrypto.Create("a-pass-phrase", "alice");
        var bob = DmCrypto.Create("b-pass-phrase", "bob");
        // Each side combines its own private key with the other's published key, and the decrypt
        // below works only if the two results match.
        var aliceKey = DmCrypto.Conversation(alice.PrivateKey, "alice", bob.Sealed.PublicKey, "bob");
        var bobKey = DmCrypto.Conversation(bob.PrivateKey, "bob", alice.Sealed.PublicKey, "alice");

        var envelope = DmCrypto.Encrypt(Encoding.UTF8.GetBytes("hello"), aliceKey, "m1");

        Assert.Equal("hello", Encoding.UTF8.GetString(DmCrypto.Decrypt(envelope, bobKey, "m1")));
        // The message id is bound into the envelope, so decrypting under another id fails.
        Assert.ThrowsAny<CryptographicException>(() => DmCrypto.Decrypt(envelope, bobKey, "m2"));
        // Safety gives the same value whichever name comes first, so both peers see one value.
        Assert.Equal(DmCrypto.Safety("alice", "bob"), DmCrypto.Safety("bob", "alice"));
    }

    [Fact]
    public void RewrapRefusesAKeyThatIsNotThePublishedPair()
    {
        var alice = DmCrypto.Create("a-pass-phrase", "alice");
        var bob = DmCrypto.Create("b-pass-phrase", "bob");

        // Rewrap checks the private key against the given public key and refuses a pair that does
        // not match.
        Assert.ThrowsAny<CryptographicException>(() => DmCrypto.Rewrap(alice.PrivateKey, bob.Sealed.PublicKey, "new", "alice"));
        var rewrapped = DmCrypto.Rewrap(alice.PrivateKey, alice.Sealed.PublicKey, "new pass", "alice");
        Assert.Equal(alice.PrivateKey, DmCrypto.Unlock(rewrapped, "new pass", "alice"));
    }
}
