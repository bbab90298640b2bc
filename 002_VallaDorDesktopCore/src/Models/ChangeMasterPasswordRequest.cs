namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Request model for changing the master password of a VallaDor.
/// </summary>
public sealed record ChangeMasterPasswordRequest(
    string DiskId,
    string AccountPassword,
    string CurrentMasterPassword,
    string NewMasterPassword,
    string ConfirmNewMasterPassword);
