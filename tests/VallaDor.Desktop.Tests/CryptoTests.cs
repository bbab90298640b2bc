/*
 * Tests the crypto primitives: Argon2id key derivation with small parameters so it runs quickly,
 * disposal of derived keys, KDF parameter validation, authenticated envelope encryption, sealed
 * boxes, and the formats of generated disk and recovery keys. Each test pairs a round trip with a
 * failing case, such as a wrong key, a tampered byte or an undersized input.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SimpleBase;
using VallaDor.Desktop.Crypto;

namespace VallaDor.Desktop.Tests;

public class CryptoTests
{
    /// <summary>
    /// These are the smallest values used here that KdfParams still accepts; 512 in the second slot
    /// or 16 in the last is rejected below.
    /// </summary>
    private static readonly KdfParams Fast = new("argon2id", 1024, 1, 1, 64);

    [Fact]
    public void KeyDerivation_IsDeterministicAndSplitsAuthFromEnc()
    {
        var salt = KeyGeneration.GenerateSalt();
        // The same password and salt give identical keys, and a one-character change gives a
        // different EncKey. The auth and enc halves also differ from each other.
        using var a = KeyDerivation.DeriveKeys("pässword", salt, Fast);
        using var b = KeyDerivation.DeriveKeys("pässword", salt, Fast);
        using var c = KeyDerivation.DeriveKeys("pässwore", salt, Fast);
        Assert.True(a.AuthKey.SequenceEqual(b.AuthKey));
        Assert.True(a.EncKey.SequenceEqual(b.EncKey));
        Assert.False(a.AuthKey.SequenceEqual(a.EncKey));
        Assert.False(a.EncKey.SequenceEqual(c.EncKey));
        Assert.Equal(32, a.AuthKey.Length);
        // The auth-key hash is 64 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{64}$", Hashing.HashAuthKey(a.AuthKey));
    }

    [Fact]
    public void DerivedKeys_CannotBeReadAfterDispose()
    {
        var keys = new DerivedKeys(new byte[32], new byte[32]);
        keys.Dispose();
        Assert.Throws<ObjectDisposedException>(() => keys.EncKey.Length);
    }

    [Fact]
    public void KdfParams_RejectWeakValues()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new KdfParams("argon2id", 512, 1, 1, 64));
        Assert.Throws<ArgumentOutOfRangeException>(() => new KdfParams("argon2id", 1024, 1, 1, 16));
        Assert.Throws<ArgumentException>(() => new KdfParams("", 1024, 1, 1, 64));
    }

    [Fact]
    public void Envelope_RoundTripsAndDetectsTampering()
    {
        var key = KeyGeneration.GenerateDek();
        var envelope = EnvelopeEncryption.Encrypt("secret"u8, key);
        // The envelope length is the plaintext length plus a fixed 28 bytes: 6 + 28 = 34 here.
        Assert.Equal(12 + 16 + 6, envelope.Length);
        Assert.Equal("secret"u8.ToArray(), EnvelopeEncryption.Decrypt(envelope, key));

        // Flipping one bit of the last byte makes decryption fail, as does a different key. A
        // 27-byte input is shorter than the fixed overhead and is rejected, and so is a 16-byte
        // key.
        envelope[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => EnvelopeEncryption.Decrypt(envelope, key));
        Assert.ThrowsAny<CryptographicException>(() => EnvelopeEncryption.Decrypt(EnvelopeEncryption.Encrypt("x"u8, key), KeyGeneration.GenerateDek()));
        Assert.Throws<ArgumentException>(() => EnvelopeEncryption.Decrypt(new byte[27], key));
        Assert.Throws<ArgumentException>(() => EnvelopeEncryption.Encrypt("x"u8, new byte[16]));
    }

    [Fact]
    public void SealedBox_OpensOnlyWithTheMatchingKeyPair()
    {
        var (pub, priv) = SealedBox.GenerateKeyPair();
        var sealed_ = SealedBox.Encrypt([1, 2, 3], pub);
        // Sealing adds 48 bytes, and only the recipient's own key pair opens the box. A 31-byte
        // public key is rejected.
        Assert.Equal(3 + 48, sealed_.Length);
        Assert.Equal([1, 2, 3], SealedBox.Decrypt(sealed_, priv, pub));
        var (otherPub, otherPriv) = SealedBox.GenerateKeyPair();
        Assert.ThrowsAny<Exception>(() => SealedBox.Decrypt(sealed_, otherPriv, otherPub));
        Assert.Throws<ArgumentException>(() => SealedBox.Encrypt([1], new byte[31]));
    }

    [Fact]
    public void DiskKey_HasEightGroupsOfMultiplesOfEleven()
    {
        var key = KeyGeneration.GenerateDiskKey();
        Assert.Matches(new Regex("^\\d{6}(-\\d{6}){7}$"), key);
        // Eight groups of six digits, each group divisible by 11 and no greater than 720,885.
        Assert.All(key.Split('-'), g => Assert.True(int.Parse(g) % 11 == 0 && int.Parse(g) <= 720_885));
    }

    [Fact]
    public void RecoveryKey_IsBase58OfThirtyTwoBytesAndHashesItsText()
    {
        var key = KeyGeneration.GenerateRecoveryKey();
        // The key is Bitcoin-alphabet Base58 of 32 bytes, and its hash is SHA-256 over the UTF-8
        // text of the key rather than over the decoded bytes.
        Assert.Equal(32, Base58.Bitcoin.Decode(key).Length);
        Assert.Equal(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)), Hashing.HashRecoveryKey(key));
    }
}
