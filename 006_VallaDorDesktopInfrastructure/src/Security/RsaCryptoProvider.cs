/*
 * Wraps the .NET RSA APIs to generate keys, import private keys and decrypt, with a configurable
 * key size (default 4096) and padding (default OAEP with SHA-256). Generation and import return a
 * new RSA instance, while decryption uses the instance the caller passes in.
 */
using VallaDor.Desktop.Core.Interfaces;
using System.Security.Cryptography;

namespace VallaDor.Desktop.Infrastructure.Security;

/// <summary>
/// Production ICryptoProvider using .NET's RSA APIs.
/// Thread-safe: no shared mutable state.
/// </summary>
public sealed class RsaCryptoProvider : ICryptoProvider
{
    public int RsaKeySize { get; }
    public RSAEncryptionPadding OaepPadding { get; }

    public RsaCryptoProvider(int rsaKeySize = 4096, RSAEncryptionPadding? oaepPadding = null)
    {
        RsaKeySize = rsaKeySize;
        OaepPadding = oaepPadding ?? RSAEncryptionPadding.OaepSHA256;
    }

    public RSA GenerateRsaKeyPair() => RSA.Create(RsaKeySize);

    public RSA ImportPrivateKeyPem(string pem)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem.AsSpan());
        return rsa;
    }

    public RSA ImportPrivateKey(byte[] pkcs8Data)
    {
        var rsa = RSA.Create();
        // Expects DER PKCS#8 bytes, and other input throws CryptographicException. IdentityService
        // relies on that exception to fall back to PEM.
        rsa.ImportPkcs8PrivateKey(pkcs8Data, out _);
        return rsa;
    }

    public byte[] RsaOaepDecrypt(RSA rsa, byte[] ciphertext) =>
        rsa.Decrypt(ciphertext, OaepPadding);
}
