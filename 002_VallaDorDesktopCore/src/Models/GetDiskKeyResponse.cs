/*
 * Holds a disk's encrypted key string plus the commands queued for this client, mapped from JSON.
 */
using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

public sealed record GetDiskKeyResponse(
    [property: JsonPropertyName("encryptedDiskKey")] string EncryptedDiskKey,
    [property: JsonPropertyName("pendingCommands")] IReadOnlyList<PendingCommand> PendingCommands
);
