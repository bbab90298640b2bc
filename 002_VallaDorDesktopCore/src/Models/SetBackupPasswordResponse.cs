/*
 * Carries the reply to setting a backup password: a success flag and an encrypted shadow disk key.
 */
using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

public sealed record SetBackupPasswordResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("encryptedShadowDiskKey")] string EncryptedShadowDiskKey
);
