namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Outcome of a disk image operation; VolumeLetter is the mount point or drive letter, DiskNumber
/// is -1 when unknown.
/// </summary>
public sealed record VhdResult(
    bool Success,
    string? VolumeLetter = null,
    string? ErrorMessage = null,
    int DiskNumber = -1);

/// <summary>
/// Outcome of enabling, unlocking or locking volume encryption.
/// </summary>
public sealed record VolumeEncryptionResult(
    bool Success,
    string? VolumeLetter = null,
    string? ErrorMessage = null);

/// <summary>
/// Outcome of a disk operation: Value is the mounted volume, Message a server step such as
/// "email_sent".
/// </summary>
public sealed record DiskOperationResult(
    bool Success,
    string? DiskId = null,
    string? Error = null,
    string? Message = null,
    string? Value = null);

/// <summary>
/// A created zero-knowledge disk, its mount and the recovery key to show the user once.
/// </summary>
public sealed record ZkDiskCreationResult(
    bool Success,
    string? DiskId = null,
    string? VolumeLetter = null,
    string? RecoveryKey = null,
    string? Error = null);

/// <summary>
/// Outcome of a recovery or recovery-key rotation, with the new recovery key.
/// </summary>
public sealed record ZkRecoveryResult(
    bool Success,
    string? NewRecoveryKey = null,
    string? Error = null);

/// <summary>
/// Outcome of moving a managed disk to zero-knowledge mode.
/// </summary>
public sealed record ZkMigrationResult(
    bool Success,
    string? RecoveryKey = null,
    string? MountedVolume = null,
    string? Error = null);
