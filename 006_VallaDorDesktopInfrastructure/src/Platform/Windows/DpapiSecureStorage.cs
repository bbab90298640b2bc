/*
 * Persists byte blobs as encrypted files in the application data folder using Windows DPAPI in
 * current-user scope. Each file name gets its own entropy, so a blob written under one name does
 * not decrypt when read under another. Reads return null for a missing file and zero the
 * ciphertext buffer after decryption, whether or not it succeeds. Delete and existence checks run
 * synchronously and return completed tasks.
 */
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Infrastructure.Storage;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace VallaDor.Desktop.Infrastructure.Platform.Windows;

/// <summary>
/// Windows DPAPI-backed secure storage.
/// Data is encrypted with the current user's credentials — it cannot be read by other users.
/// 
/// Scope: CurrentUser.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecureStorage : ISecureStorage
{
    /// <summary>
    /// Hashes a fixed prefix plus the file name with SHA-256, giving 32 bytes of extra entropy that
    /// bind each blob to its file name.
    /// </summary>
    private static byte[] DeriveEntropy(string fileName) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("VallaDor.Desktop.v1." + fileName));

    public async Task WriteAsync(string fileName, byte[] data, CancellationToken ct = default)
    {
        AppDataPaths.EnsureDirectories();
        var entropy = DeriveEntropy(fileName);
        var encrypted = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);

        var path = AppDataPaths.GetFilePath(fileName);
        await File.WriteAllBytesAsync(path, encrypted, ct).ConfigureAwait(false);
    }

    public async Task<byte[]?> ReadAsync(string fileName, CancellationToken ct = default)
    {
        var path = AppDataPaths.GetFilePath(fileName);
        if (!File.Exists(path))
            return null;

        var entropy = DeriveEntropy(fileName);
        var encrypted = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        // If decryption fails, the CryptographicException propagates to the caller after the
        // finally block has zeroed the buffer.
        try { return ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser); }
        finally { SecureMemory.Zero(encrypted); }
    }

    public Task DeleteAsync(string fileName, CancellationToken ct = default)
    {
        var path = AppDataPaths.GetFilePath(fileName);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string fileName, CancellationToken ct = default) =>
        Task.FromResult(File.Exists(AppDataPaths.GetFilePath(fileName)));
}
