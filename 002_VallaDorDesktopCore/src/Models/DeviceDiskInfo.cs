namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// A disk as listed for one device.
/// </summary>
public sealed record DeviceDiskInfo(
    string Id,
    string Name,
    bool IsLocked);
