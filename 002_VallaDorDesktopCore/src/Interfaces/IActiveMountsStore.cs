namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Records what is mounted (image path to volume), so a later start can clean up after a crash.
/// </summary>
public interface IActiveMountsStore
{
    Task SaveAsync(IReadOnlyDictionary<string, string> mountedDiskIds, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> LoadAsync(CancellationToken ct = default);
    Task DeleteAsync(CancellationToken ct = default);
    Task<bool> ExistsAsync(CancellationToken ct = default);
}
