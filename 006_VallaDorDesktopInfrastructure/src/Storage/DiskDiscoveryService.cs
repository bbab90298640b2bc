/*
 * Finds the at most two storage slots a disk id can use in the vaults directory. Slot 1 is named
 * from the id plus the platform extension, and slot 2 from a hash of the id. FindSlots returns the
 * existing ones with slot 1 first, and GetEmptySlotPath hands out slot 1 before slot 2.
 */
using System.Security.Cryptography;
using System.Text;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Infrastructure.Storage;

public sealed class DiskDiscoveryService : IDiskDiscoveryService
{
    private readonly string _vaultsDir;

    public DiskDiscoveryService(string vaultsDir)
    {
        _vaultsDir = vaultsDir;
    }

    public string GetSlot1Path(string diskId)
    {
        return Path.Combine(_vaultsDir, diskId + AppDataPaths.PlatformExtension);
    }

    public string DeriveSlot2FileName(string diskId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(diskId + "d"));
        // The first 8 hash bytes become 16 lowercase hex digits, so every slot-2 name is 20
        // characters long, including ".dat".
        return Convert.ToHexStringLower(hash.AsSpan(0, 8)) + ".dat";
    }

    public IReadOnlyList<string> FindSlots(string diskId)
    {
        var slots = new List<string>();
        var slot1 = GetSlot1Path(diskId);
        if (FileOrDirectoryExists(slot1))
            slots.Add(slot1);

        var slot2FileName = DeriveSlot2FileName(diskId);
        var slot2 = Path.Combine(_vaultsDir, slot2FileName);
        if (FileOrDirectoryExists(slot2))
            slots.Add(slot2);

        return slots;
    }

    public string? GetEmptySlotPath(string diskId)
    {
        var slot1 = GetSlot1Path(diskId);
        if (!FileOrDirectoryExists(slot1))
            return slot1;

        var slot2FileName = DeriveSlot2FileName(diskId);
        var slot2 = Path.Combine(_vaultsDir, slot2FileName);
        if (!FileOrDirectoryExists(slot2))
            return slot2;

        return null;
    }

    /// <summary>
    /// Both checks are needed because a .sparsebundle image is a directory, while a .vhdx image is
    /// a single file.
    /// </summary>
    private static bool FileOrDirectoryExists(string path) =>
        File.Exists(path) || Directory.Exists(path);
}
