namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Persists and restores the sign-in token and the registered device.
/// </summary>
public interface ISessionService
{
    Task<bool> TryRestoreAsync(CancellationToken ct = default);
    Task SaveTokenAsync(string bearerToken, CancellationToken ct = default);
    Task SaveDeviceIdAsync(string deviceId, CancellationToken ct = default);
    Task<bool> RegisterDeviceAsync(CancellationToken ct = default);
    Task ClearSessionAsync(CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
}
