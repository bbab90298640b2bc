namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Request model for creating a new VallaDor.
/// </summary>
public sealed record CreateDiskRequest(
    string Name,
    string MasterPassword,
    string ConfirmMasterPassword,
    string DeviceId);
