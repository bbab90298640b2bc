using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Creates, attaches and detaches disk images. Split attach (attach without a letter, encrypt or
/// unlock by volume GUID, then assign a letter) is offered only where SupportsSplitAttach is true.
/// </summary>
public interface IVhdService
{
    Task<VhdResult> CreateAsync(string vhdPath, SensitiveString? encryptionPassword = null, string? volumeLabel = null, CancellationToken ct = default);
    Task<VhdResult> AttachAsync(string vhdPath, SensitiveString? password = null, CancellationToken ct = default);
    Task<VhdResult> DetachAsync(string vhdPath, CancellationToken ct = default);
    Task RenameVolumeAsync(string volumePath, string newLabel, CancellationToken ct = default);

    bool SupportsSplitAttach => false;

    Task<VhdResult> AttachWithoutLetterAsync(string vhdPath, CancellationToken ct = default) =>
        throw new NotSupportedException("Split attach is not supported on this platform.");

    Task<string?> GetVolumeGuidPathAsync(int diskNumber, CancellationToken ct = default) =>
        throw new NotSupportedException("Split attach is not supported on this platform.");

    Task<string?> AssignDriveLetterAsync(int diskNumber, CancellationToken ct = default) =>
        throw new NotSupportedException("Split attach is not supported on this platform.");
}
