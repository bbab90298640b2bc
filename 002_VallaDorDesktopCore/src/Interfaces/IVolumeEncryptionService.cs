/*
 * Declares encryption of a mounted volume by its letter: enable under a recovery password, unlock
 * with it, and lock. Each result reports success or an error message.
 */
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Volume-level encryption of a mounted disk image.
/// </summary>
public interface IVolumeEncryptionService
{
    Task<VolumeEncryptionResult> EnableAsync(string volumeLetter, SensitiveString recoveryPassword, CancellationToken ct = default);
    Task<VolumeEncryptionResult> UnlockAsync(string volumeLetter, SensitiveString recoveryPassword, CancellationToken ct = default);
    Task<VolumeEncryptionResult> LockAsync(string volumeLetter, CancellationToken ct = default);
}
