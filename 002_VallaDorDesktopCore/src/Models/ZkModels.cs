/*
 * Response records for the Zk disk calls, each mapped by JsonPropertyName from camelCase JSON
 * fields. Key fetches return an encrypted DEK with its KDF salt and parameters, while the recovery
 * replies carry optional fields left null when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

public sealed record CreateZkDiskResponse(
    [property: JsonPropertyName("disk")] CreateDiskResult Disk
);

/// <summary>
/// EncryptedDiskKey is nullable here, unlike in GetDiskKeyResponse, while the DEK, salt and KDF
/// parameters are declared non-nullable.
/// </summary>
public sealed record GetZkDiskKeyResponse(
    [property: JsonPropertyName("encryptedDek")] string EncryptedDek,
    [property: JsonPropertyName("encryptedDiskKey")] string? EncryptedDiskKey,
    [property: JsonPropertyName("kdfSalt")] string KdfSalt,
    [property: JsonPropertyName("kdfParams")] KdfParamsDto KdfParams,
    [property: JsonPropertyName("hasOrgRecoveryBlob")] bool HasOrgRecoveryBlob,
    [property: JsonPropertyName("pendingCommands")] IReadOnlyList<PendingCommand> PendingCommands
);

public sealed record ZkRecoveryBlobsResponse(
    [property: JsonPropertyName("recoveryEncryptedDek")] string RecoveryEncryptedDek,
    [property: JsonPropertyName("encryptedDiskKey")] string? EncryptedDiskKey
);

/// <summary>
/// Both fields are nullable, so a reply with no recovery key yields null for the key and its
/// timestamp.
/// </summary>
public sealed record OrgRecoveryKeyResponse(
    [property: JsonPropertyName("recoveryPublicKey")] string? RecoveryPublicKey,
    [property: JsonPropertyName("createdAt")] DateTimeOffset? CreatedAt
);
