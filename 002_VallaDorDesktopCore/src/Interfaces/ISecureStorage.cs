namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Per-user protected storage of small files by name. Reading a missing file gives null.
/// </summary>
public interface ISecureStorage
{
    Task WriteAsync(string fileName, byte[] data, CancellationToken ct = default);
    Task<byte[]?> ReadAsync(string fileName, CancellationToken ct = default);
    Task DeleteAsync(string fileName, CancellationToken ct = default);
    Task<bool> ExistsAsync(string fileName, CancellationToken ct = default);
}
