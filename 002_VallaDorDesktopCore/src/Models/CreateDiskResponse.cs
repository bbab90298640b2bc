namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Backend wraps the created disk in an envelope together with the
/// encrypted disk key.
/// </summary>
public sealed record CreateDiskResponse(
    CreateDiskResult Disk,
    string? EncryptedDiskKey);
