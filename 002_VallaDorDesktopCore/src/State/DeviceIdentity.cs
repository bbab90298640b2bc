using System.Security.Cryptography;

namespace VallaDor.Desktop.Core.State;

/// <summary>
/// Holds the device's RSA key pair; the public half identifies the device to the server.
/// </summary>
public sealed class DeviceIdentity : IDisposable
{
    private readonly Lock _lock = new();
    private RSA? _rsa;

    /// <summary>The device key, or null before the identity is initialized.</summary>
    public RSA? Rsa { get { lock (_lock) { return _rsa; } } }

    /// <summary>Replaces the key; the previous one is disposed.</summary>
    public void SetRsa(RSA rsa)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(_rsa, rsa)) _rsa?.Dispose();
            _rsa = rsa;
        }
    }

    /// <summary>The public key as a SubjectPublicKeyInfo PEM block.</summary>
    public string ExportPublicKeyPem() =>
        (Rsa ?? throw new InvalidOperationException("RSA key not initialized")).ExportSubjectPublicKeyInfoPem();

    public void Dispose()
    {
        lock (_lock)
        {
            _rsa?.Dispose();
            _rsa = null;
        }
    }
}
