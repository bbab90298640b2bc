using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Core.State;
using System.Security.Cryptography;
using System.Text;

namespace VallaDor.Desktop.Infrastructure.Services;

/// <summary>
/// Manages the device's RSA identity key.
/// 
/// On first run: generates a new keypair and persists it through secure storage.
/// On subsequent runs: loads the persisted private key from disk.
/// 
/// The private key never leaves the device. The public key is sent to the server
/// during registration.
/// </summary>
public sealed class IdentityService : IIdentityService
{
    private readonly ISecureStorage _storage;
    private readonly ICryptoProvider _crypto;
    private readonly AppSession _session;
    private readonly ILogger<IdentityService> _logger;

    private const string IdentityFile = "identity.dat";

    public IdentityService(
        ISecureStorage storage,
        ICryptoProvider crypto,
        AppSession session,
        ILogger<IdentityService> logger)
    {
        _storage = storage;
        _crypto = crypto;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Loads the stored key or creates one; afterwards the session identity holds an RSA key and
    /// identity.dat holds it in PKCS#8 DER form.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Try to load existing identity.
        var keyData = await _storage.ReadAsync(IdentityFile, ct).ConfigureAwait(false);

        if (keyData is not null)
        {
            // DER format (current default)
            try
            {
                // Any stored content that fails DER import is retried as PEM below; if that also
                // fails, the exception propagates.
                var rsa = _crypto.ImportPrivateKey(keyData);
                _session.Identity.SetRsa(rsa);
                _logger.LogInformation("RSA identity loaded (DER)");
            }
            catch (CryptographicException)
            {
                // Fallback: PEM format (legacy identity.dat)
                var pem = Encoding.UTF8.GetString(keyData);
                // A PEM string is accepted here, and it is rewritten as DER right after, so the
                // next start takes the DER path.
                var rsa = _crypto.ImportPrivateKeyPem(pem);
                _session.Identity.SetRsa(rsa);
                _logger.LogInformation("RSA identity loaded (PEM) — migrating to DER");

                // Re-export as DER
                var derBytes = _session.Identity.Rsa.ExportPkcs8PrivateKey();
                try
                {
                    await _storage.WriteAsync(IdentityFile, derBytes, ct).ConfigureAwait(false);
                }
                finally
                {
                    SecureMemory.Zero(derBytes);
                }
            }
            finally
            {
                // Runs after either import path, including the PEM rewrite, so the plaintext key
                // bytes are cleared in every case.
                SecureMemory.Zero(keyData);
            }
        }
        else
        {
            // First run: generate and persist.
            var rsa = _crypto.GenerateRsaKeyPair();
            // The key is set on the session before it is persisted, so a failed write still leaves
            // a usable in-memory identity, but the next start will generate a different key.
            _session.Identity.SetRsa(rsa);

            var derBytes = rsa.ExportPkcs8PrivateKey();
            try
            {
                await _storage.WriteAsync(IdentityFile, derBytes, ct).ConfigureAwait(false);
            }
            finally
            {
                SecureMemory.Zero(derBytes);
            }

            _logger.LogInformation("New RSA identity generated");
        }
    }
}
