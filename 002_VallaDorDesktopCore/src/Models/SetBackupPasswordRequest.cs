namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Request to store a master password encrypted with a separate backup password.
/// </summary>
public sealed record SetBackupPasswordRequest(
    string DiskId,
    string AccountPassword,
    string MasterPassword,
    string BackupPassword,
    string ConfirmBackupPassword,
    string DeviceId);
