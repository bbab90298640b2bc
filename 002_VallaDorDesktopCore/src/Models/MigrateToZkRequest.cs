/*
 * Request record pairing the current master and optional shadow passwords with new hashes,
 * encrypted keys, salt and KDF parameters; the nullable organisation-recovery and shadow fields
 * may be omitted.
 */
namespace VallaDor.Desktop.Core.Models;

public sealed record MigrateToZkRequest(
    string CurrentMasterPassword,
    string? CurrentShadowPassword,
    string AuthKeyHash,
    string EncryptedDek,
    string EncryptedDiskKey,
    string KdfSalt,
    KdfParamsDto KdfParams,
    string RecoveryEncryptedDek,
    string? OrgRecoveryEncryptedDek,
    string? ShadowAuthKeyHash,
    string? ShadowEncryptedDek,
    string? ShadowEncryptedDiskKey);
