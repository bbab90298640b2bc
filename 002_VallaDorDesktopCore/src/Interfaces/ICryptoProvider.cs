using System.Security.Cryptography;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// The device's RSA operations: key creation, import and unwrapping keys the server sends.
/// </summary>
public interface ICryptoProvider
{
    RSA GenerateRsaKeyPair();
    RSA ImportPrivateKeyPem(string pem);
    RSA ImportPrivateKey(byte[] pkcs8Data);
    byte[] RsaOaepDecrypt(RSA rsa, byte[] ciphertext);
}
