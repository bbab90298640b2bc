/*
 * Declares the server's REST calls: bearer-token handling, RFC 8628 device sign-in, device
 * registration, and disk creation, keys, renaming, deletion and the zero-knowledge password,
 * recovery and migration operations.
 */
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// The VallaDor server's REST API.
/// </summary>
public interface IApiClient
{
    /// <summary>
    /// Sets the token that later authenticated calls use; ClearBearerToken drops it.
    /// </summary>
    void SetBearerToken(string token);
    void ClearBearerToken();
    Task<ProfileResponse> GetProfileAsync(CancellationToken ct = default);
    Task<DeviceCodeResponse> RequestDeviceCodeAsync(CancellationToken ct = default);
    /// <summary>
    /// Per RFC 8628 the caller polls at the code reply's Interval. Until approval the reply carries
    /// an Error such as authorization_pending or slow_down instead of AccessToken.
    /// </summary>
    Task<DeviceTokenResponse> PollDeviceTokenAsync(string deviceCode, CancellationToken ct = default);
    Task<RegisterDeviceResponse> RegisterDeviceAsync(string publicKeyPem, string deviceName, CancellationToken ct = default);
    Task<IReadOnlyList<DiskInfo>> GetDisksAsync(CancellationToken ct = default);
    Task<IReadOnlyList<DeviceDiskInfo>> GetDeviceDisksAsync(string deviceId, CancellationToken ct = default);
    Task<CreateDiskResponse> CreateDiskAsync(CreateDiskRequest request, CancellationToken ct = default);
    Task<CreateZkDiskResponse> CreateZkDiskAsync(CreateZkDiskRequest request, CancellationToken ct = default);
    /// <summary>
    /// Managed disks return the key for a disk password and device id, while zero-knowledge disks
    /// take a request object through GetZkDiskKeyAsync.
    /// </summary>
    Task<GetDiskKeyResponse> GetDiskKeyAsync(string diskId, string diskPassword, string deviceId, CancellationToken ct = default);
    Task<GetZkDiskKeyResponse> GetZkDiskKeyAsync(string diskId, GetZkDiskKeyRequest request, CancellationToken ct = default);
    Task<SetBackupPasswordResponse> SetBackupPasswordAsync(SetBackupPasswordRequest request, CancellationToken ct = default);
    Task RenameDiskAsync(string diskId, string newName, CancellationToken ct = default);
    /// <summary>
    /// The optional TOTP code and email confirmation token let deletion take a second step when the
    /// server asks for one.
    /// </summary>
    Task<DeleteDiskResponse> DeleteDiskAsync(string diskId, string accountPassword, string? totpCode = null, string? emailConfirmToken = null, CancellationToken ct = default);
    Task ChangeMasterPasswordAsync(ChangeMasterPasswordRequest request, CancellationToken ct = default);
    Task ChangeZkPasswordAsync(string diskId, ChangeZkPasswordRequest request, CancellationToken ct = default);
    Task<ZkRecoveryBlobsResponse> GetZkRecoveryBlobsAsync(string diskId, CancellationToken ct = default);
    Task RecoverZkDiskAsync(string diskId, RecoverZkDiskRequest request, CancellationToken ct = default);
    Task RotateZkRecoveryKeyAsync(string diskId, RotateZkRecoveryKeyRequest request, CancellationToken ct = default);
    Task MigrateToZkAsync(string diskId, MigrateToZkRequest request, CancellationToken ct = default);
    Task SealOrgRecoveryAsync(string diskId, string authKeyHash, string orgRecoveryEncryptedDek, CancellationToken ct = default);
    /// <summary>
    /// Nullable, so a null reply is a valid result.
    /// </summary>
    Task<OrgRecoveryKeyResponse?> GetOrgRecoveryKeyAsync(CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
}
