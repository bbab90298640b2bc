/*
 * Provides in-memory secure storage and a folder-based disk-image service that the tests inject in
 * place of the real ones. MemoryStorage keeps files in a public dictionary and copies the bytes on
 * both write and read, so a caller that changes its array afterwards does not change what is
 * stored. FolderVhdService turns each image path into a directory whose "key" file holds the
 * creation password. Attaching then works only with that same password, and the service tracks
 * attached paths in a public set that tests can inspect.
 */
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Tests;

/// <summary>Secure storage kept in memory.</summary>
internal sealed class MemoryStorage : ISecureStorage
{
    /// <summary>
    /// Keyed by file name; writing the same name again replaces the earlier bytes.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();

    public Task WriteAsync(string fileName, byte[] data, CancellationToken ct = default)
    {
        Files[fileName] = data.ToArray();
        return Task.CompletedTask;
    }

    public Task<byte[]?> ReadAsync(string fileName, CancellationToken ct = default) =>
        Task.FromResult(Files.TryGetValue(fileName, out var d) ? d.ToArray() : null);

    public Task DeleteAsync(string fileName, CancellationToken ct = default)
    {
        Files.Remove(fileName);
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string fileName, CancellationToken ct = default) => Task.FromResult(Files.ContainsKey(fileName));
}

/// <summary>Disk images as folders that remember their password; attaching needs the same one.</summary>
internal sealed class FolderVhdService : IVhdService
{
    /// <summary>
    /// Paths that were created or attached and not yet detached.
    /// </summary>
    public readonly HashSet<string> Attached = new();
    /// <summary>
    /// When set, DetachAsync throws before it removes the path, so the path stays in Attached.
    /// </summary>
    public bool FailDetach;

    public Task<VhdResult> CreateAsync(string vhdPath, SensitiveString? encryptionPassword = null, string? volumeLabel = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(vhdPath);
        // An image created without a password gets an empty key file.
        File.WriteAllText(Path.Combine(vhdPath, "key"), encryptionPassword?.ToStringValue() ?? "");
        Attached.Add(vhdPath);
        return Task.FromResult(new VhdResult(true, "/Volumes/" + Path.GetFileName(vhdPath)));
    }

    public Task<VhdResult> AttachAsync(string vhdPath, SensitiveString? password = null, CancellationToken ct = default)
    {
        // The stored text must equal the given password exactly; a null password compares as null,
        // so it never matches a stored empty key.
        if (File.ReadAllText(Path.Combine(vhdPath, "key")) != password?.ToStringValue())
            return Task.FromResult(new VhdResult(false, ErrorMessage: "hdiutil: attach failed - Authentication error"));
        Attached.Add(vhdPath);
        return Task.FromResult(new VhdResult(true, "/Volumes/" + Path.GetFileName(vhdPath)));
    }

    public Task<VhdResult> DetachAsync(string vhdPath, CancellationToken ct = default)
    {
        if (FailDetach) throw new IOException("busy");
        Attached.Remove(vhdPath);
        return Task.FromResult(new VhdResult(true));
    }

    public Task RenameVolumeAsync(string volumePath, string newLabel, CancellationToken ct = default) => Task.CompletedTask;
}
