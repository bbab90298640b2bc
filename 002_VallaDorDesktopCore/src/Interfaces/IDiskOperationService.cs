/*
 * Declares the disk operations that combine server calls, key material and local images. Each
 * reports a result record instead of a bare value, with an error string on failure.
 */
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Creates, mounts, locks and deletes disks, combining the API, the key material and the local
/// disk images.
/// </summary>
public interface IDiskOperationService
{
    Task<DiskOperationResult> UnlockDiskAsync(string diskId, string diskPassword, string? diskName = null, CancellationToken ct = default);
    Task<DiskOperationResult> LockDiskAsync(string diskId, CancellationToken ct = default);
    /// <summary>
    /// VolumeContext's emergency lock relies on this to lock every mounted disk and clear the
    /// records of those it locked.
    /// </summary>
    Task LockAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns false rather than a result record when the disk was not mounted or could not be
    /// locked.
    /// </summary>
    Task<bool> LockDiskBestEffortAsync(string diskId, CancellationToken ct = default);
    Task<DiskOperationResult> CreateDiskAsync(string name, string masterPassword, CancellationToken ct = default);
    Task<ZkDiskCreationResult> CreateZkDiskAsync(string name, string masterPassword, CancellationToken ct = default);
    /// <summary>
    /// Zero-knowledge disks need the server's KDF salt and parameters to derive keys from the
    /// password; the change, recovery and rotation calls take them too.
    /// </summary>
    Task<DiskOperationResult> UnlockZkDiskAsync(string diskId, string diskPassword, string kdfSalt, KdfParamsDto kdfParams, string? diskName = null, CancellationToken ct = default);
    Task<DiskOperationResult> ChangeZkPasswordAsync(string diskId, string oldPassword, string newPassword, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default);
    Task<ZkRecoveryResult> RecoverZkDiskAsync(string diskId, string recoveryKey, string newPassword, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default);
    Task<ZkRecoveryResult> RotateZkRecoveryKeyAsync(string diskId, string password, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default);
    Task<ZkMigrationResult> MigrateToZkAsync(string diskId, string masterPassword, string? shadowPassword = null, string? diskName = null, CancellationToken ct = default);
    Task<DiskOperationResult> DeleteDiskAsync(string diskId, string accountPassword, string? totpCode = null, CancellationToken ct = default);
    /// <summary>
    /// Second step of deletion: when DeleteDiskAsync's result Message reports an email step such as
    /// email_sent, this call completes it with the emailed token.
    /// </summary>
    Task<DiskOperationResult> ConfirmDeleteDiskAsync(string diskId, string accountPassword, string emailConfirmToken, CancellationToken ct = default);
}
