namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Replaces a zero-knowledge disk's recovery blob; the auth-key hash proves the password.
/// </summary>
public sealed record RotateZkRecoveryKeyRequest(
    string AuthKeyHash,
    string NewRecoveryEncryptedDek);
