/*
 * Holds one disk's lock state, password flags, size, recovery, connection and device data as a
 * record.
 */
namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Callers that omit the last three arguments get managed encryption with no KDF salt or
/// parameters.
/// </summary>
public sealed record DiskInfo(
    string Id,
    string Name,
    bool IsLocked,
    string? LockedBy,
    bool HasMasterPassword,
    bool HasShadowPassword,
    long CurrentSizeBytes,
    DateTimeOffset? RecoveryRequestedAt,
    string ConnectionStatus,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> DeviceIds,
    string EncryptionMode = "managed",
    string? KdfSalt = null,
    KdfParamsDto? KdfParams = null);
