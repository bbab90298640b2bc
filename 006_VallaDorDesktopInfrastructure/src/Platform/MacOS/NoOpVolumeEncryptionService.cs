using System.Runtime.Versioning;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Infrastructure.Platform.MacOS;

/// <summary>
/// hdiutil encrypts the image itself, so there is no separate volume encryption step: enable,
/// unlock and lock succeed for the volume they are given.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class NoOpVolumeEncryptionService : IVolumeEncryptionService
{
    public Task<VolumeEncryptionResult> EnableAsync(string volumeLetter, SensitiveString recoveryPassword, CancellationToken ct = default) =>
        Task.FromResult(new VolumeEncryptionResult(true, volumeLetter));

    public Task<VolumeEncryptionResult> UnlockAsync(string volumeLetter, SensitiveString recoveryPassword, CancellationToken ct = default) =>
        Task.FromResult(new VolumeEncryptionResult(true, volumeLetter));

    public Task<VolumeEncryptionResult> LockAsync(string volumeLetter, CancellationToken ct = default) =>
        Task.FromResult(new VolumeEncryptionResult(true, volumeLetter));
}
