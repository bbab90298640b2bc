/*
 * Keeps the bearer token and device id in secure storage and mirrors them into the shared
 * AppSession and the API client, moving the session through Authenticated and then
 * DeviceRegistered. Restore reads the token before the device id, so DeviceRegistered is only
 * reached after Authenticated. The save methods update memory and storage before the state
 * transition. Registration sends the identity's public key and the machine name, then stores the
 * id the server returns. Clearing removes both files and resets the session, and sign-out contacts
 * the server before clearing.
 */
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Core.State;
using System.Text;

namespace VallaDor.Desktop.Infrastructure.Services;

/// <summary>
/// Manages session lifecycle: token persistence, device registration state, and restore.
/// </summary>
public sealed class SessionService : ISessionService
{
    private readonly ISecureStorage _storage;
    private readonly IApiClient _api;
    private readonly AppSession _session;
    private readonly ILogger<SessionService> _logger;

    private const string TokenFile = "token.dat";
    private const string DeviceIdFile = "deviceId.dat";

    public SessionService(
        ISecureStorage storage,
        IApiClient api,
        AppSession session,
        ILogger<SessionService> logger)
    {
        _storage = storage;
        _api = api;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// Returns false only when no usable token exists. A true result means at least Authenticated;
    /// DeviceRegistered requires the device id as well.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        byte[]? tokenData;
        try
        {
            // With DpapiSecureStorage, a file that cannot be decrypted throws
            // CryptographicException here instead of returning null.
            tokenData = await _storage.ReadAsync(TokenFile, ct).ConfigureAwait(false);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            _logger.LogWarning(ex, "Stored token decryption failed — deleting and requiring re-login");
            await _storage.DeleteAsync(TokenFile, ct).ConfigureAwait(false);
            // The device id file is deleted as well, so a later restore cannot reach
            // DeviceRegistered without a new sign-in and token.
            await _storage.DeleteAsync(DeviceIdFile, ct).ConfigureAwait(false);
            return false;
        }

        if (tokenData is null)
            return false;

        _session.BearerToken = Encoding.UTF8.GetString(tokenData);
        // Only the byte buffer is zeroed, while the decoded string stays in the session and is
        // passed to the API client.
        SecureMemory.Zero(tokenData);

        _api.SetBearerToken(_session.BearerToken);
        _session.TransitionTo(AppState.Authenticated);

        // Unlike the token read, a decryption failure on this file is not caught and propagates to
        // the caller, after the session is already Authenticated.
        var deviceData = await _storage.ReadAsync(DeviceIdFile, ct).ConfigureAwait(false);
        if (deviceData is not null)
        {
            _session.DeviceId = Encoding.UTF8.GetString(deviceData);
            _session.TransitionTo(AppState.DeviceRegistered);
            _logger.LogInformation("Session restored: device {DeviceId}", _session.DeviceId);
            return true;
        }

        return true; // Authenticated but needs device registration
    }

    public async Task SaveTokenAsync(string bearerToken, CancellationToken ct = default)
    {
        _session.BearerToken = bearerToken;
        _api.SetBearerToken(bearerToken);
        // The token reaches the session and the API client before storage, so if the write throws
        // they hold it but the state stays unchanged.
        await _storage.WriteAsync(TokenFile, Encoding.UTF8.GetBytes(bearerToken), ct).ConfigureAwait(false);
        _session.TransitionTo(AppState.Authenticated);
    }

    public async Task SaveDeviceIdAsync(string deviceId, CancellationToken ct = default)
    {
        _session.DeviceId = deviceId;
        await _storage.WriteAsync(DeviceIdFile, Encoding.UTF8.GetBytes(deviceId), ct).ConfigureAwait(false);
        _session.TransitionTo(AppState.DeviceRegistered);
    }

    public async Task<bool> RegisterDeviceAsync(CancellationToken ct = default)
    {
        try
        {
            // Uses the identity key that IdentityService loads into the session, so identity
            // initialisation has to come before registration.
            var publicKeyPem = _session.Identity.ExportPublicKeyPem();
            var response = await _api.RegisterDeviceAsync(
                publicKeyPem,
                Environment.MachineName,
                ct).ConfigureAwait(false);

            _session.DeviceId = response.Device.Id;
            // The device id is persisted before the DeviceRegistered transition, matching the order used by
            // SaveDeviceIdAsync.
            await _storage.WriteAsync(DeviceIdFile, Encoding.UTF8.GetBytes(response.Device.Id), ct).ConfigureAwait(false);
            _session.TransitionTo(AppState.DeviceRegistered);

            _logger.LogInformation("Device registered: {DeviceName}", response.Device.DeviceName);
            return true;
        }
        catch (VallaDorApiException ex) when (ex.ErrorCode == "DEVICE_ALREADY_REGISTERED")
        {
            // Only this error code becomes false; any other API or storage exception propagates to
            // the caller.
            _logger.LogWarning("Device already registered on another account");
            return false;
        }
    }

    public async Task ClearSessionAsync(CancellationToken ct = default)
    {
        _api.ClearBearerToken();
        await _storage.DeleteAsync(TokenFile, ct).ConfigureAwait(false);
        await _storage.DeleteAsync(DeviceIdFile, ct).ConfigureAwait(false);
        _session.ClearSession();
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // If the server sign-out throws, ClearSessionAsync is skipped and the local token and
        // files remain.
        await _api.SignOutAsync(ct).ConfigureAwait(false);
        await ClearSessionAsync(ct).ConfigureAwait(false);
    }
}
