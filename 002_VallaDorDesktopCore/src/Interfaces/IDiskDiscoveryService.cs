namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Finds a disk's local image slots.
/// </summary>
public interface IDiskDiscoveryService
{
    string GetSlot1Path(string diskId);
    string DeriveSlot2FileName(string diskId);
    IReadOnlyList<string> FindSlots(string diskId);
    string? GetEmptySlotPath(string diskId);
}
