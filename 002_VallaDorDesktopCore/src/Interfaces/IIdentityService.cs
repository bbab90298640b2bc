namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Loads or creates the device's RSA identity.
/// </summary>
public interface IIdentityService
{
    Task InitializeAsync(CancellationToken ct = default);
}
