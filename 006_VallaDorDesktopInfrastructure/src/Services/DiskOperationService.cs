/*
 * Creates, unlocks, locks and deletes encrypted virtual disks, and does the key handling for the
 * zero-knowledge scheme: password change, recovery, recovery-key rotation and migration from the
 * server-keyed scheme. Each public operation gets or sends key material through the API client and
 * turns it into a disk key held in a SensitiveString. It then passes that key to shared helpers
 * that attach VHD slot files and enable or unlock volume encryption on them. Successful mounts go
 * into the AppSession mount table, move the session to DiskMounted and are copied to the
 * active-mounts store. Lock paths remove entries under one semaphore and drop the session back to
 * DeviceRegistered when no mount is left. DEKs and recovery encryption keys created or decrypted
 * here are zeroed in finally blocks when each operation ends.
 */
using System.Security.Cryptography;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Crypto;
using Microsoft.Extensions.Logging;

namespace VallaDor.Desktop.Infrastructure.Services;

/// <summary>
/// The only resource the service owns is the lock semaphore, which Dispose releases; all other
/// dependencies are injected and are not disposed here.
/// </summary>
public sealed class DiskOperationService : IDiskOperationService, IDisposable
{
    private readonly IApiClient _api;
    private readonly ICryptoProvider _crypto;
    private readonly IVolumeEncryptionService _volumeEncryption;
    private readonly IVhdService _vhd;
    private readonly IDiskDiscoveryService _discovery;
    /// <summary>
    /// Holds a saved copy of the mount table as VHD path to volume; SyncMountStateAsync rewrites it
    /// as a whole after mounts and successful locks.
    /// </summary>
    private readonly IActiveMountsStore _activeMountsStore;
    /// <summary>
    /// Shared session state: the device id, the RSA identity, the mount table keyed by disk id and
    /// the app state machine. The mount, lock and key paths below all read it, and the mount and
    /// lock paths also change it.
    /// </summary>
    private readonly AppSession _session;
    private readonly ILogger<DiskOperationService> _logger;

    /// <summary>
    /// Serializes compound lock operations. Held around the entire
    /// "check entry → lock → detach → TryRemoveMount" block in every lock path,
    /// so two callers cannot detach the same disk concurrently.
    /// </summary>
    private readonly SemaphoreSlim _lockGate = new(1, 1);

    public DiskOperationService(
        IApiClient api,
        ICryptoProvider crypto,
        IVolumeEncryptionService volumeEncryption,
        IVhdService vhd,
        IDiskDiscoveryService discovery,
        IActiveMountsStore activeMountsStore,
        AppSession session,
        ILogger<DiskOperationService> logger)
    {
        _api = api;
        _crypto = crypto;
        _volumeEncryption = volumeEncryption;
        _vhd = vhd;
        _discovery = discovery;
        _activeMountsStore = activeMountsStore;
        _session = session;
        _logger = logger;
    }

    /// <summary>
    /// After Dispose, any lock path fails, because WaitAsync on a disposed SemaphoreSlim throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _lockGate.Dispose();
    }

    /// <summary>
    /// Attempts to seal the DEK under the recovery org public key, if the server
    /// exposes one. Returns null when no recovery org is configured — callers
    /// treat that as "skip silently".
    /// </summary>
    private async Task<string?> TrySealDekForOrgAsync(byte[] dek, CancellationToken ct)
    {
        // Exceptions from this lookup are not caught here. In creation, recovery and migration
        // they abort the whole operation; only the unlock backfill wraps this call in its own
        // try/catch.
        var orgKeyResp = await _api.GetOrgRecoveryKeyAsync(ct).ConfigureAwait(false);
        // The null-conditional folds two cases into one: a null response and a response with no
        // key both mean there is no recovery org.
        if (orgKeyResp?.RecoveryPublicKey == null)
            return null;

        var orgPublicKey = Crypto.ByteEncoding.FromBase64(orgKeyResp.RecoveryPublicKey);
        // A sealed box needs only the recipient's public key. The client can therefore build this
        // blob without any org secret, and only the holder of the matching private key can open
        // it.
        var sealed_ = Crypto.SealedBox.Encrypt(dek, orgPublicKey);
        return Crypto.ByteEncoding.ToBase64(sealed_);
    }

    /// <summary>
    /// Unlock for the server-keyed scheme. DeviceId and the RSA identity must be set, or
    /// InvalidOperationException is thrown before any network call. The server checks the password
    /// and returns the disk key encrypted to this device's RSA key; that key is decrypted here and
    /// used to open or set up a slot.
    /// </summary>
    public async Task<DiskOperationResult> UnlockDiskAsync(string diskId, string diskPassword, string? diskName = null, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");
        var rsa = _session.Identity.Rsa
            ?? throw new InvalidOperationException("RSA key not initialized");

        // Nothing in this method catches exceptions, so a rejected password or a network error
        // from this call goes straight to the caller.
        var keyResponse = await _api.GetDiskKeyAsync(diskId, diskPassword, deviceId, ct).ConfigureAwait(false);

        // Pending commands are only logged and none changes the flow. A password change made while
        // offline therefore still lets the unlock go on with the returned key.
        foreach (var cmd in keyResponse.PendingCommands)
        {
            if (string.Equals(cmd.CommandType, "password_changed", StringComparison.Ordinal))
                _logger.LogWarning("Pending command: disk password was changed while offline (command {Id})", cmd.Id);
            else
                _logger.LogInformation("Pending command acknowledged: {Type} (command {Id})", cmd.CommandType, cmd.Id);
        }

        // Convert.FromBase64String throws FormatException on malformed input; that exception also
        // goes to the caller unhandled.
        var diskKeyEncrypted = Convert.FromBase64String(keyResponse.EncryptedDiskKey);
        var diskKeyBytes = _crypto.RsaOaepDecrypt(rsa, diskKeyEncrypted);
        // The using scope covers the awaited mount below, so the key is disposed only after
        // TryMountWithKeyAsync has finished with it.
        using var sensitive = SensitiveString.FromBytes(diskKeyBytes);

        return await TryMountWithKeyAsync(diskId, sensitive, diskName, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a failure result instead of throwing in three cases: a disk that is not mounted, a
    /// lock or detach error, and cancellation, because OperationCanceledException is also caught as
    /// an Exception.
    /// </summary>
    public async Task<DiskOperationResult> LockDiskAsync(string diskId, CancellationToken ct = default)
    {
        // This first lookup happens outside the semaphore. LockAndDetachCoreAsync repeats it under
        // the gate, so when two calls for one disk race, one detaches and the other gets an error
        // result.
        if (!_session.Mounts.TryGetValue(diskId, out var entry))
        {
            return new DiskOperationResult(false, Error: $"Disk {diskId} is not mounted.");
        }
        try
        {
            await LockAndDetachCoreAsync(diskId, entry, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new DiskOperationResult(false, Error: ex.Message);
        }

        // Only the transition away from DiskMounted when the last mount goes. Other mounts keep the
        // state unchanged.
        if (_session.MountCount == 0)
            _session.TransitionTo(AppState.DeviceRegistered);
        // The store is rewritten only after a successful lock, so it matches the mount table with
        // this disk removed.
        await SyncMountStateAsync(ct).ConfigureAwait(false);
        return new DiskOperationResult(true);
    }

    /// <summary>
    /// Never reports failure to the caller. Per-disk errors are logged, the failing disk stays in
    /// the session, and the store is rewritten at the end either way.
    /// </summary>
    public async Task LockAllAsync(CancellationToken ct = default)
    {
        // Takes a snapshot of the keys first, because LockAndDetachCoreAsync removes entries from
        // the mount table while the loop runs.
        var diskIds = _session.Mounts.Keys.ToList();

        // Best-effort per-disk: one failure must not prevent the rest from detaching.
        foreach (var diskId in diskIds)
        {
            // Checked again for each key, because another caller may have locked that disk after
            // the snapshot. A missing entry is skipped here instead of reaching the core lock and
            // logging a warning.
            if (!_session.Mounts.TryGetValue(diskId, out var entry))
                continue;

            try
            {
                await LockAndDetachCoreAsync(diskId, entry, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Best-effort lock failed for disk {DiskId}", diskId);
            }
        }

        // Locked disks have left the session; a disk whose lock failed keeps its entry and its
        // store record, so it can still be locked. The store is deleted once nothing is mounted.
        if (_session.MountCount == 0 && _session.State == AppState.DiskMounted)
            _session.TransitionTo(AppState.DeviceRegistered);

        // Runs even when some locks failed, so the store keeps the entries of disks that are still
        // mounted.
        await SyncMountStateAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A yes/no form of LockDiskAsync. It returns false for a disk not in the session or for any
    /// lock or detach error, which is logged. It returns true only after the disk is detached and
    /// the store is rewritten.
    /// </summary>
    public async Task<bool> LockDiskBestEffortAsync(string diskId, CancellationToken ct = default)
    {
        if (!_session.Mounts.TryGetValue(diskId, out var entry))
            return false;

        try
        {
            await LockAndDetachCoreAsync(diskId, entry, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Best-effort lock failed for disk {DiskId}", diskId);
            return false;
        }

        // The current state is not checked first here, as it is in LockAllAsync, so the session
        // moves to DeviceRegistered whenever the mount table is empty after the removal.
        if (_session.MountCount == 0)
            _session.TransitionTo(AppState.DeviceRegistered);

        await SyncMountStateAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Creates a disk in the server-keyed scheme. The master password is passed for both password
    /// arguments of the request, and the preconditions on DeviceId and the RSA identity are the
    /// same as in UnlockDiskAsync.
    /// </summary>
    public async Task<DiskOperationResult> CreateDiskAsync(string name, string masterPassword, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");
        var rsa = _session.Identity.Rsa
            ?? throw new InvalidOperationException("RSA key not initialized");

        // Server generates the disk key and encrypts it with our RSA public key
        var createReq = new CreateDiskRequest(name, masterPassword, masterPassword, deviceId);
        var createResp = await _api.CreateDiskAsync(createReq, ct).ConfigureAwait(false);

        var diskId = createResp.Disk.Id;
        // A new disk always goes into slot 1; later unlocks try every slot that FindSlots reports.
        var vhdPath = _discovery.GetSlot1Path(diskId);

        // Decrypt the disk key with our RSA private key
        var encryptedKeyBytes = Convert.FromBase64String(createResp.EncryptedDiskKey);
        var diskKeyBytes = _crypto.RsaOaepDecrypt(rsa, encryptedKeyBytes);
        using var sensitive = SensitiveString.FromBytes(diskKeyBytes);

        // The volume is encrypted with this key. UnlockDiskAsync later builds its key the same
        // way, with FromBytes over the RSA-decrypted bytes, so both sides must keep the same
        // conversion or the volume will not reopen.
        var (success, volumeLetter, error) = await CreateAndEncryptVhdAsync(vhdPath, sensitive, name, ct).ConfigureAwait(false);
        // A success with no letter also counts as failure, so a caller never gets a success result
        // without a volume.
        if (!success || volumeLetter == null)
            return new DiskOperationResult(false, Error: error ?? "Failed to create disk");

        await RegisterMountAsync(diskId, vhdPath, volumeLetter, name, ct).ConfigureAwait(false);

        _logger.LogInformation("Disk '{Name}' created and mounted: {DiskId} -> {Volume}", name, diskId, volumeLetter);
        // The new disk id goes in the second position of the result and the volume letter in
        // Value.
        return new DiskOperationResult(true, diskId, Value: volumeLetter);
    }

    /// <summary>
    /// Zero-knowledge creation: the password-derived key wraps the DEK, and the DEK wraps the disk
    /// key. The DEK is also wrapped under the recovery key and, optionally, sealed to the org key.
    /// Only wrapped forms, an auth-key hash, the salt and the KDF parameters go to the server. The
    /// plaintext recovery key is returned once in the result and is not part of the request.
    /// </summary>
    public async Task<ZkDiskCreationResult> CreateZkDiskAsync(string name, string masterPassword, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");

        // 1. Derive KEK locally — password never leaves this device
        var kdfSalt = KeyGeneration.GenerateSalt();
        // One password yields two keys: EncKey wraps the DEK, and AuthKey goes to the server only
        // as a hash. What the server stores is therefore not the wrapping key. The derived keys
        // are disposed when the method exits.
        using var derivedKeys = KeyDerivation.DeriveKeys(masterPassword, kdfSalt, KdfParams.Default);

        // 2. Generate random per-disk key and wrapping DEK (server never sees these in plaintext)
        var dek = KeyGeneration.GenerateDek();
        try
        {
            // The disk key is text. Its UTF-8 bytes are what gets wrapped, and UnlockZkDiskAsync
            // later rebuilds the key with FromBytes, while this method mounts with FromString on
            // the same text; the two conversions must agree for the volume to reopen.
            var diskKey = KeyGeneration.GenerateDiskKey();
            var recoveryKey = KeyGeneration.GenerateRecoveryKey();

            // 3. Encrypt disk key with DEK — diskKeyBytes is plaintext-derived; zero immediately after
            var diskKeyBytes = System.Text.Encoding.UTF8.GetBytes(diskKey);
            byte[] encryptedDiskKey;
            try { encryptedDiskKey = EnvelopeEncryption.Encrypt(diskKeyBytes, dek); }
            finally { Core.Security.SecureMemory.Zero(diskKeyBytes); }

            // 4. Encrypt DEK with KEK
            var encryptedDek = EnvelopeEncryption.Encrypt(dek, derivedKeys.EncKey);

            // 5. Hash auth key for server-side verification
            var authKeyHash = Hashing.HashAuthKey(derivedKeys.AuthKey);

            // 6. Derive recovery encryption key and wrap DEK for recovery
            var recoveryEncKey = Hashing.HashRecoveryKey(recoveryKey);
            try
            {
                // This blob lets the DEK be unwrapped without the password. RecoverZkDiskAsync
                // opens it by hashing the recovery key the user types in the same way.
                var recoveryEncryptedDek = EnvelopeEncryption.Encrypt(dek, recoveryEncKey);

                // 7. Seal a second copy of the DEK to the recovery org's public key, if one is configured.
                //    Returns null when there is none — skip silently.
                var dekRecoveryOrg = await TrySealDekForOrgAsync(dek, ct).ConfigureAwait(false);

                // 8. Build request — no password fields
                var kdfParamsDto = new Core.Models.KdfParamsDto(
                    KdfParams.Default.Algorithm,
                    KdfParams.Default.Memory,
                    KdfParams.Default.Iterations,
                    KdfParams.Default.Parallelism,
                    KdfParams.Default.HashLength);

                // The salt and KDF parameters are stored with the disk. Unlock, password change,
                // recovery and rotation take them back as their kdfSalt and kdfParams arguments,
                // so they can derive the same keys again.
                var req = new CreateZkDiskRequest(
                    Name: name,
                    AuthKeyHash: authKeyHash,
                    EncryptedDek: ByteEncoding.ToBase64(encryptedDek),
                    EncryptedDiskKey: ByteEncoding.ToBase64(encryptedDiskKey),
                    KdfSalt: ByteEncoding.ToBase64(kdfSalt),
                    KdfParams: kdfParamsDto,
                    RecoveryEncryptedDek: ByteEncoding.ToBase64(recoveryEncryptedDek),
                    OrgRecoveryEncryptedDek: dekRecoveryOrg,
                    DeviceId: deviceId);

                // Once this call succeeds the disk exists on the server; the local VHD is created
                // only after that.
                var resp = await _api.CreateZkDiskAsync(req, ct).ConfigureAwait(false);

                // 9. Create and encrypt local VHD using the disk key directly
                var diskId = resp.Disk.Id;
                var vhdPath = _discovery.GetSlot1Path(diskId);

                // This key, built with FromString from the same disk key text, is the one the new
                // volume is encrypted with.
                using var sensitiveKey = SensitiveString.FromString(diskKey);
                var (success, volumeLetter, error) = await CreateAndEncryptVhdAsync(vhdPath, sensitiveKey, name, ct).ConfigureAwait(false);

                if (!success || volumeLetter == null)
                    return new ZkDiskCreationResult(false, Error: error ?? "Failed to create disk");

                await RegisterMountAsync(diskId, vhdPath, volumeLetter, name, ct).ConfigureAwait(false);

                _logger.LogInformation("ZK disk '{Name}' created and mounted: {DiskId} -> {Volume}", name, diskId, volumeLetter);
                // The plaintext recovery key is handed out only here; this class keeps no copy of
                // it.
                return new ZkDiskCreationResult(true, DiskId: diskId, VolumeLetter: volumeLetter, RecoveryKey: recoveryKey);
            }
            finally { Core.Security.SecureMemory.Zero(recoveryEncKey); }
        }
        finally { Core.Security.SecureMemory.Zero(dek); }
    }

    /// <summary>
    /// Unlocks a zero-knowledge disk. Keys are derived again from the password with the disk's salt
    /// and parameters, the auth-key hash proves them to the server, and the DEK and then the disk
    /// key are unwrapped locally before mounting. Exceptions from the API call or from decryption
    /// are not caught.
    /// </summary>
    public async Task<DiskOperationResult> UnlockZkDiskAsync(string diskId, string diskPassword, string kdfSalt, KdfParamsDto kdfParams, string? diskName = null, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");

        // Copies the DTO into the crypto parameter type field by field, without any checks. The
        // values must match those used when the disk's keys were first derived, or the derived
        // keys will differ.
        var cryptoKdfParams = ToCryptoKdfParams(kdfParams);
        var saltBytes = ByteEncoding.FromBase64(kdfSalt);

        // Derive KEK locally — password never sent to server
        using var derivedKeys = KeyDerivation.DeriveKeys(diskPassword, saltBytes, cryptoKdfParams);

        // Only this hash leaves the device; the request carries no password and no EncKey.
        var authKeyHash = Hashing.HashAuthKey(derivedKeys.AuthKey);
        var req = new GetZkDiskKeyRequest(authKeyHash, deviceId);
        var keyResponse = await _api.GetZkDiskKeyAsync(diskId, req, ct).ConfigureAwait(false);

        foreach (var cmd in keyResponse.PendingCommands)
        {
            if (string.Equals(cmd.CommandType, "password_changed", StringComparison.Ordinal))
                _logger.LogWarning("Pending command: disk password was changed while offline (command {Id})", cmd.Id);
            else
                _logger.LogInformation("Pending command acknowledged: {Type} (command {Id})", cmd.CommandType, cmd.Id);
        }

        // Decrypt DEK with KEK
        var encryptedDekBytes = ByteEncoding.FromBase64(keyResponse.EncryptedDek);
        // The DEK stays alive until the finally below, after the backfill, because sealing for the
        // org needs it.
        var dek = EnvelopeEncryption.Decrypt(encryptedDekBytes, derivedKeys.EncKey);
        try
        {
            // Decrypt disk key with DEK
            var diskKeyEncrypted = ByteEncoding.FromBase64(keyResponse.EncryptedDiskKey);
            // Second layer of the chain: the DEK unwraps the disk key, whose bytes become the
            // SensitiveString used for mounting.
            var diskKeyBytes = EnvelopeEncryption.Decrypt(diskKeyEncrypted, dek);
            using var sensitive = SensitiveString.FromBytes(diskKeyBytes);

            // The mount result is kept and returned after the backfill. A failed mount still
            // attempts the backfill, and a backfill error never changes the returned result.
            var mountResult = await TryMountWithKeyAsync(diskId, sensitive, diskName, ct).ConfigureAwait(false);

            // Backfill: if the server reports no org recovery blob yet but a
            // recovery org is now resolvable, push a freshly sealed blob.
            if (!keyResponse.HasOrgRecoveryBlob)
            {
                try
                {
                    var sealedDek = await TrySealDekForOrgAsync(dek, ct).ConfigureAwait(false);
                    if (sealedDek != null)
                    {
                        // The write sends the same auth-key hash that was used for the key
                        // request.
                        await _api.SealOrgRecoveryAsync(diskId, authKeyHash, sealedDek, ct).ConfigureAwait(false);
                        _logger.LogInformation("Org recovery blob backfilled for disk {DiskId}", diskId);
                    }
                }
                catch (Exception ex)
                {
                    // Non-fatal: user can still recover via their personal recovery key,
                    // and a later unlock will retry the backfill.
                    _logger.LogDebug(ex, "Org recovery seal skipped for disk {DiskId} (non-critical)", diskId);
                }
            }

            return mountResult;
        }
        finally { Core.Security.SecureMemory.Zero(dek); }
    }

    /// <summary>
    /// Changes only how the DEK is wrapped. The DEK and the disk key stay the same, so the volume
    /// needs no change and nothing local is rewritten. The new keys use the existing salt and
    /// parameters, and those same values are sent back as the new ones.
    /// </summary>
    public async Task<DiskOperationResult> ChangeZkPasswordAsync(string diskId, string oldPassword, string newPassword, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");

        var cryptoKdfParams = ToCryptoKdfParams(kdfParams);
        var oldSalt = ByteEncoding.FromBase64(kdfSalt);

        // 1. Derive old KEK locally
        using var oldKeys = KeyDerivation.DeriveKeys(oldPassword, oldSalt, cryptoKdfParams);
        var oldAuthKeyHash = Hashing.HashAuthKey(oldKeys.AuthKey);

        // 2. Get current encryptedDek from server
        var req = new GetZkDiskKeyRequest(oldAuthKeyHash, deviceId);
        // Fetching with the old auth hash is also the check on the old password. If the server
        // rejects it, the exception ends the method before the DEK is decrypted or any key for the
        // new password is derived.
        var keyResponse = await _api.GetZkDiskKeyAsync(diskId, req, ct).ConfigureAwait(false);
        var encryptedDekBytes = ByteEncoding.FromBase64(keyResponse.EncryptedDek);

        // 3. Decrypt DEK with old KEK
        var dek = EnvelopeEncryption.Decrypt(encryptedDekBytes, oldKeys.EncKey);
        try
        {
            // 4. Derive new KEK
            using var newKeys = KeyDerivation.DeriveKeys(newPassword, oldSalt, cryptoKdfParams);

            // 5. Re-encrypt DEK with new KEK
            var newEncryptedDek = EnvelopeEncryption.Encrypt(dek, newKeys.EncKey);

            // 6. Compute new auth key hash
            var newAuthKeyHash = Hashing.HashAuthKey(newKeys.AuthKey);

            // 7. Send update
            var changeReq = new ChangeZkPasswordRequest(
                CurrentAuthKeyHash: oldAuthKeyHash,
                NewAuthKeyHash: newAuthKeyHash,
                NewEncryptedDek: ByteEncoding.ToBase64(newEncryptedDek),
                NewKdfSalt: kdfSalt,
                NewKdfParams: kdfParams);

            // The request carries both the current and the new auth hashes together with the
            // rewrapped DEK.
            await _api.ChangeZkPasswordAsync(diskId, changeReq, ct).ConfigureAwait(false);

            _logger.LogInformation("ZK password changed for disk {DiskId}", diskId);
            return new DiskOperationResult(true);
        }
        finally { Core.Security.SecureMemory.Zero(dek); }
    }

    /// <summary>
    /// Resets the password with the recovery key. It unwraps the DEK from the recovery blob, wraps
    /// it again under keys from the new password and the given salt, and creates a new recovery
    /// key, which is returned. No device id and no hash of the old password is sent; the recovery
    /// key alone opens the DEK locally.
    /// </summary>
    public async Task<ZkRecoveryResult> RecoverZkDiskAsync(string diskId, string recoveryKey, string newPassword, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default)
    {
        var cryptoKdfParams = ToCryptoKdfParams(kdfParams);

        // 1. Fetch recovery blobs
        var blobs = await _api.GetZkRecoveryBlobsAsync(diskId, ct).ConfigureAwait(false);

        // 2. Derive recovery encryption key from recovery key text
        var recoveryEncKey = Hashing.HashRecoveryKey(recoveryKey);
        try
        {
            // 3. Decrypt DEK with recovery key
            var recoveryEncryptedDekBytes = ByteEncoding.FromBase64(blobs.RecoveryEncryptedDek);
            var dek = EnvelopeEncryption.Decrypt(recoveryEncryptedDekBytes, recoveryEncKey);
            try
            {
                // 4. Derive new KEK from new password
                var newSaltBytes = ByteEncoding.FromBase64(kdfSalt);
                // Unlike ChangeZkPasswordAsync, the caller's kdfSalt is used here, and the request
                // stores it as the new salt.
                using var newKeys = KeyDerivation.DeriveKeys(newPassword, newSaltBytes, cryptoKdfParams);

                // 5. Re-encrypt DEK with new KEK
                var newEncryptedDek = EnvelopeEncryption.Encrypt(dek, newKeys.EncKey);

                // 6. Compute new auth key hash
                var newAuthKeyHash = Hashing.HashAuthKey(newKeys.AuthKey);

                // 7. Generate new recovery key and encrypt DEK with it
                var newRecoveryKey = KeyGeneration.GenerateRecoveryKey();
                var newRecoveryEncKey = Hashing.HashRecoveryKey(newRecoveryKey);
                try
                {
                    // The new recovery encryption key is zeroed in the innermost finally, after
                    // the server call below.
                    var newRecoveryEncryptedDek = EnvelopeEncryption.Encrypt(dek, newRecoveryEncKey);

                    // 8. Re-seal fresh org-recovery blob if a recovery org is configured (null otherwise).
                    var dekRecoveryOrg = await TrySealDekForOrgAsync(dek, ct).ConfigureAwait(false);

                    var req = new RecoverZkDiskRequest(
                        NewAuthKeyHash: newAuthKeyHash,
                        NewEncryptedDek: ByteEncoding.ToBase64(newEncryptedDek),
                        NewKdfSalt: kdfSalt,
                        NewKdfParams: kdfParams,
                        NewRecoveryEncryptedDek: ByteEncoding.ToBase64(newRecoveryEncryptedDek),
                        OrgRecoveryEncryptedDek: dekRecoveryOrg);

                    await _api.RecoverZkDiskAsync(diskId, req, ct).ConfigureAwait(false);

                    _logger.LogInformation("ZK disk recovered via recovery key: {DiskId}", diskId);
                    // The new recovery key is returned only in this result; the request carries
                    // just the blob wrapped under it.
                    return new ZkRecoveryResult(true, NewRecoveryKey: newRecoveryKey);
                }
                finally { Core.Security.SecureMemory.Zero(newRecoveryEncKey); }
            }
            finally { Core.Security.SecureMemory.Zero(dek); }
        }
        finally { Core.Security.SecureMemory.Zero(recoveryEncKey); }
    }

    /// <summary>
    /// Creates a new recovery key without changing the password. It authenticates with the
    /// password-derived hash, unwraps the DEK and sends a new recovery blob. The org recovery blob
    /// and the password wrapping are not part of this request.
    /// </summary>
    public async Task<ZkRecoveryResult> RotateZkRecoveryKeyAsync(string diskId, string password, string kdfSalt, KdfParamsDto kdfParams, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");

        var cryptoKdfParams = ToCryptoKdfParams(kdfParams);
        var saltBytes = ByteEncoding.FromBase64(kdfSalt);

        // 1. Derive KEK locally to authenticate
        using var derivedKeys = KeyDerivation.DeriveKeys(password, saltBytes, cryptoKdfParams);
        var authKeyHash = Hashing.HashAuthKey(derivedKeys.AuthKey);

        // 2. Get encryptedDek from server
        var getReq = new GetZkDiskKeyRequest(authKeyHash, deviceId);
        var keyResponse = await _api.GetZkDiskKeyAsync(diskId, getReq, ct).ConfigureAwait(false);
        var encryptedDekBytes = ByteEncoding.FromBase64(keyResponse.EncryptedDek);

        // 3. Decrypt DEK with KEK
        var dek = EnvelopeEncryption.Decrypt(encryptedDekBytes, derivedKeys.EncKey);
        try
        {
            // 4. Generate new recovery key, encrypt DEK with it
            var newRecoveryKey = KeyGeneration.GenerateRecoveryKey();
            var newRecoveryEncKey = Hashing.HashRecoveryKey(newRecoveryKey);
            try
            {
                // The DEK itself is unchanged; only the recovery wrapping is replaced.
                var newRecoveryEncryptedDek = EnvelopeEncryption.Encrypt(dek, newRecoveryEncKey);

                // 5. Send rotate request
                var rotateReq = new RotateZkRecoveryKeyRequest(
                    AuthKeyHash: authKeyHash,
                    NewRecoveryEncryptedDek: ByteEncoding.ToBase64(newRecoveryEncryptedDek));

                await _api.RotateZkRecoveryKeyAsync(diskId, rotateReq, ct).ConfigureAwait(false);

                _logger.LogInformation("ZK recovery key rotated for disk {DiskId}", diskId);
                return new ZkRecoveryResult(true, NewRecoveryKey: newRecoveryKey);
            }
            finally { Core.Security.SecureMemory.Zero(newRecoveryEncKey); }
        }
        finally { Core.Security.SecureMemory.Zero(dek); }
    }

    /// <summary>
    /// Moves a server-keyed disk to the zero-knowledge scheme and keeps the same disk key, so the
    /// existing VHD reopens unchanged. The master password and, when given, the shadow password are
    /// checked by the server through GetDiskKeyAsync before any new material is made.
    /// </summary>
    public async Task<ZkMigrationResult> MigrateToZkAsync(string diskId, string masterPassword, string? shadowPassword = null, string? diskName = null, CancellationToken ct = default)
    {
        var deviceId = _session.DeviceId
            ?? throw new InvalidOperationException("DeviceId not set");
        var rsa = _session.Identity.Rsa
            ?? throw new InvalidOperationException("RSA key not initialized");

        // 1. Fetch master's encrypted disk key and decrypt with RSA private key
        //    This gives us the ORIGINAL raw master disk key (used for VHD encryption)
        var masterKeyResponse = await _api.GetDiskKeyAsync(diskId, masterPassword, deviceId, ct).ConfigureAwait(false);
        var masterDiskKeyEncrypted = Convert.FromBase64String(masterKeyResponse.EncryptedDiskKey);
        // These bytes are zeroed in the outer finally and the shadow bytes in the inner one, so
        // each is cleared even if the core step throws.
        var masterDiskKeyBytes = _crypto.RsaOaepDecrypt(rsa, masterDiskKeyEncrypted);

        try
        {
            // 2. Optionally: fetch shadow's encrypted disk key and decrypt
            byte[]? shadowDiskKeyBytes = null;
            // A shadow key is fetched only when a shadow password is given, and it goes through
            // the same RSA decryption as the master key.
            if (shadowPassword != null)
            {
                var shadowKeyResponse = await _api.GetDiskKeyAsync(diskId, shadowPassword, deviceId, ct).ConfigureAwait(false);
                var shadowDiskKeyEncrypted = Convert.FromBase64String(shadowKeyResponse.EncryptedDiskKey);
                shadowDiskKeyBytes = _crypto.RsaOaepDecrypt(rsa, shadowDiskKeyEncrypted);
            }

            try
            {
                return await MigrateToZkCoreAsync(diskId, masterPassword, shadowPassword, masterDiskKeyBytes, shadowDiskKeyBytes, diskName, ct).ConfigureAwait(false);
            }
            finally
            {
                if (shadowDiskKeyBytes != null) VallaDor.Desktop.Core.Security.SecureMemory.Zero(shadowDiskKeyBytes);
            }
        }
        finally { VallaDor.Desktop.Core.Security.SecureMemory.Zero(masterDiskKeyBytes); }
    }

    /// <summary>
    /// Builds all new material under one new salt shared by the master and shadow sides. Each side
    /// gets its own DEK, which wraps its own disk key, and the master DEK is also wrapped for
    /// recovery and, optionally, for the org.
    /// </summary>
    private async Task<ZkMigrationResult> MigrateToZkCoreAsync(string diskId, string masterPassword, string? shadowPassword, byte[] masterDiskKeyBytes, byte[]? shadowDiskKeyBytes, string? diskName, CancellationToken ct)
    {
        // 3. Generate new ZK crypto material
        var kdfSalt = KeyGeneration.GenerateSalt();
        var dek = KeyGeneration.GenerateDek();
        try
        {
            // 4. Derive master KEK from master password
            using var masterKeys = KeyDerivation.DeriveKeys(masterPassword, kdfSalt, KdfParams.Default);
            var authKeyHash = Hashing.HashAuthKey(masterKeys.AuthKey);

            // Re-encrypt the original master disk key with DEK (preserves VHD encryption key)
            var encryptedDiskKey = EnvelopeEncryption.Encrypt(masterDiskKeyBytes, dek);
            var encryptedDek = EnvelopeEncryption.Encrypt(dek, masterKeys.EncKey);

            // 6. Derive recovery encryption key
            var recoveryKey = KeyGeneration.GenerateRecoveryKey();
            var recoveryEncKey = Hashing.HashRecoveryKey(recoveryKey);
            try
            {
                var recoveryEncryptedDek = EnvelopeEncryption.Encrypt(dek, recoveryEncKey);

                // 7. Shadow-side ZK fields (optional)
                string? shadowAuthKeyHash = null;
                byte[]? shadowEncryptedDekBytes = null;
                byte[]? shadowEncryptedDiskKeyBytes = null;

                // shadowDek has two cleanup points. The catch zeroes it if derivation or wrapping
                // fails before the try below starts; once that try is entered, its finally zeroes
                // it.
                byte[]? shadowDek = null;
                // Both values must be present; a shadow password without key bytes is handled as
                // no shadow at all.
                if (shadowPassword != null && shadowDiskKeyBytes != null)
                {
                    shadowDek = KeyGeneration.GenerateDek();
                    try
                    {
                        // The shadow side uses the same salt and default parameters as the master;
                        // only the password differs, so the request carries one salt for both
                        // sides.
                        using var shadowKeys = KeyDerivation.DeriveKeys(shadowPassword, kdfSalt, KdfParams.Default);
                        shadowAuthKeyHash = Hashing.HashAuthKey(shadowKeys.AuthKey);
                        shadowEncryptedDiskKeyBytes = EnvelopeEncryption.Encrypt(shadowDiskKeyBytes, shadowDek);
                        shadowEncryptedDekBytes = EnvelopeEncryption.Encrypt(shadowDek, shadowKeys.EncKey);
                    }
                    catch
                    {
                        VallaDor.Desktop.Core.Security.SecureMemory.Zero(shadowDek);
                        throw;
                    }
                }

                try
                {
                    // 8. Build and send migration request
                    var kdfParamsDto = new Core.Models.KdfParamsDto(
                        KdfParams.Default.Algorithm,
                        KdfParams.Default.Memory,
                        KdfParams.Default.Iterations,
                        KdfParams.Default.Parallelism,
                        KdfParams.Default.HashLength);

                    // Only the master DEK is sealed for the org; no org blob is made for the
                    // shadow DEK.
                    var dekRecoveryOrg = await TrySealDekForOrgAsync(dek, ct).ConfigureAwait(false);

                    // The current passwords also go in this request; the shadow fields stay null
                    // when there is no shadow.
                    var migrateReq = new MigrateToZkRequest(
                        CurrentMasterPassword: masterPassword,
                        CurrentShadowPassword: shadowPassword,
                        AuthKeyHash: authKeyHash,
                        EncryptedDek: ByteEncoding.ToBase64(encryptedDek),
                        EncryptedDiskKey: ByteEncoding.ToBase64(encryptedDiskKey),
                        KdfSalt: ByteEncoding.ToBase64(kdfSalt),
                        KdfParams: kdfParamsDto,
                        RecoveryEncryptedDek: ByteEncoding.ToBase64(recoveryEncryptedDek),
                        OrgRecoveryEncryptedDek: dekRecoveryOrg,
                        ShadowAuthKeyHash: shadowAuthKeyHash,
                        ShadowEncryptedDek: shadowEncryptedDekBytes != null ? ByteEncoding.ToBase64(shadowEncryptedDekBytes) : null,
                        ShadowEncryptedDiskKey: shadowEncryptedDiskKeyBytes != null ? ByteEncoding.ToBase64(shadowEncryptedDiskKeyBytes) : null);

                    // The server switches the disk to the new scheme before the local mount is
                    // attempted.
                    await _api.MigrateToZkAsync(diskId, migrateReq, ct).ConfigureAwait(false);

                    // 9. Mount the disk using the master disk key
                    using var sensitiveKey = VallaDor.Desktop.Core.Security.SensitiveString.FromBytes(masterDiskKeyBytes);
                    // The mount uses the master key, so only slots that open with it can be
                    // mounted here.
                    var mountResult = await TryMountWithKeyAsync(diskId, sensitiveKey, diskName, ct).ConfigureAwait(false);

                    // A mount failure after a successful migration still returns the recovery key,
                    // because the server side has already switched and the key is handed out
                    // nowhere else.
                    if (!mountResult.Success)
                    {
                        _logger.LogWarning("Disk {DiskId} migrated to ZK but mount failed: {Error}", diskId, mountResult.Error);
                        return new ZkMigrationResult(false, RecoveryKey: recoveryKey, Error: mountResult.Error ?? "Migration succeeded but mount failed");
                    }

                    _logger.LogInformation("Disk {DiskId} migrated to zero-knowledge and mounted at {Volume}", diskId, mountResult.Value);
                    return new ZkMigrationResult(true, RecoveryKey: recoveryKey, MountedVolume: mountResult.Value);
                }
                finally { if (shadowDek != null) VallaDor.Desktop.Core.Security.SecureMemory.Zero(shadowDek); }
            }
            finally { Core.Security.SecureMemory.Zero(recoveryEncKey); }
        }
        finally { Core.Security.SecureMemory.Zero(dek); }
    }

    /// <summary>
    /// Deletion can take two steps. If the server asks for email confirmation, nothing local
    /// changes and "email_sent" is returned in the fourth result field. Otherwise the disk is
    /// locked if it is mounted and its slot files are deleted.
    /// </summary>
    public async Task<DiskOperationResult> DeleteDiskAsync(string diskId, string accountPassword, string? totpCode = null, CancellationToken ct = default)
    {
        var payload = await _api.DeleteDiskAsync(diskId, accountPassword, totpCode, null, ct).ConfigureAwait(false);

        if (payload.IsEmailSent)
            return new DiskOperationResult(true, null, null, "email_sent");

        await UnmountAndCleanupAsync(diskId, ct).ConfigureAwait(false);
        return new DiskOperationResult(true);
    }

    /// <summary>
    /// Second step after the email: the same endpoint is called with the token in place of a TOTP
    /// code, and only a response that reports the disk deleted leads to local cleanup.
    /// </summary>
    public async Task<DiskOperationResult> ConfirmDeleteDiskAsync(string diskId, string accountPassword, string emailConfirmToken, CancellationToken ct = default)
    {
        var payload = await _api.DeleteDiskAsync(diskId, accountPassword, null, emailConfirmToken, ct).ConfigureAwait(false);
        if (!payload.IsDeleted)
            return new DiskOperationResult(false, Error: "Unexpected response from server.");

        await UnmountAndCleanupAsync(diskId, ct).ConfigureAwait(false);
        return new DiskOperationResult(true);
    }

    // ── Private helpers ──────────────────────────────────────────

    private async Task UnmountIfMountedAsync(string diskId, CancellationToken ct)
    {
        // A failed lock is only logged, so deleting the slot files still goes ahead afterwards.
        if (_session.HasMountByDiskId(diskId))
        {
            var lockResult = await LockDiskAsync(diskId, ct).ConfigureAwait(false);
            if (!lockResult.Success)
            {
                _logger.LogWarning("Failed to unmount disk before deletion: {Error}", lockResult.Error);
            }
        }
    }

    private async Task UnmountAndCleanupAsync(string diskId, CancellationToken ct)
    {
        await UnmountIfMountedAsync(diskId, ct).ConfigureAwait(false);
        CleanupLocalDiskFiles(diskId);
    }

    /// <summary>
    /// Deletes every slot that FindSlots reports, each through TryDeleteFile, so one failure does
    /// not stop the rest.
    /// </summary>
    private void CleanupLocalDiskFiles(string diskId)
    {
        foreach (var slotPath in _discovery.FindSlots(diskId))
        {
            TryDeleteFile(slotPath);
        }
    }

    private static KdfParams ToCryptoKdfParams(KdfParamsDto dto) =>
        new(dto.Algorithm, dto.Memory, dto.Iterations, dto.Parallelism, dto.HashLength);

    /// <summary>
    /// Shared mount step for all unlock paths. Existing slots are tried in FindSlots order, and the
    /// first that opens wins. If none opens and an empty slot exists, a new VHD is created there
    /// with this key, so a key that opens no slot sets up a new volume instead of failing.
    /// </summary>
    private async Task<DiskOperationResult> TryMountWithKeyAsync(
        string diskId, SensitiveString key,
        string? diskName, CancellationToken ct)
    {
        // Probe existing slots — mount whichever one the key opens.
        var existingSlots = _discovery.FindSlots(diskId);
        foreach (var slot in existingSlots)
        {
            var (success, volumeLetter) = await TryUnlockVolumeAsync(slot, key, diskId, ct).ConfigureAwait(false);
            if (success && volumeLetter != null)
            {
                // The volume is renamed only when a name was given; a rename error is logged and
                // the mount continues.
                if (diskName != null)
                    await TryRenameVolumeAsync(volumeLetter, diskName, ct).ConfigureAwait(false);

                // A missing name is stored as an empty string in the session entry.
                await RegisterMountAsync(diskId, slot, volumeLetter, diskName ?? "", ct).ConfigureAwait(false);
                return new DiskOperationResult(true, Value: volumeLetter);
            }
        }

        // No existing slot opened with this key. Check if an empty slot is
        // available for first-time setup.
        var emptySlotPath = _discovery.GetEmptySlotPath(diskId);
        if (emptySlotPath != null)
        {
            var (success, volumeLetter, error) = await CreateAndEncryptVhdAsync(emptySlotPath, key, diskName, ct).ConfigureAwait(false);
            if (success && volumeLetter != null)
            {
                await RegisterMountAsync(diskId, emptySlotPath, volumeLetter, diskName ?? "", ct).ConfigureAwait(false);
                return new DiskOperationResult(true, Value: volumeLetter);
            }
            // When setup fails in the empty slot, its specific error is returned in place of the
            // generic message.
            return new DiskOperationResult(false, Error: error ?? "Failed to unlock any volume.");
        }

        return new DiskOperationResult(false, Error: "Failed to unlock any volume.");
    }

    /// <summary>
    /// Order matters: the volume is locked before the VHD is detached, and the session entry is
    /// removed only after both succeed. An exception therefore leaves the disk in the session,
    /// where a later lock can retry it.
    /// </summary>
    private async Task LockAndDetachCoreAsync(string diskId, MountEntry entry, CancellationToken ct)
    {
        await _lockGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_session.Mounts.TryGetValue(diskId, out _))
                throw new InvalidOperationException($"Disk {diskId} was already unmounted by a concurrent operation.");
            // entry comes from the caller's lookup before the wait; its Volume and VhdPath are
            // what get locked and detached.
            await _volumeEncryption.LockAsync(entry.Volume, ct).ConfigureAwait(false);
            await _vhd.DetachAsync(entry.VhdPath, ct).ConfigureAwait(false);
            _session.TryRemoveMount(diskId);
        }
        finally
        {
            _lockGate.Release();
        }
    }

    /// <summary>
    /// Creates a VHD and enables volume encryption on it.
    /// Returns the assigned volume letter on success; if encryption or letter assignment
    /// fails, the VHD is detached and deleted.
    /// </summary>
    private async Task<(bool Success, string? VolumeLetter, string? Error)> CreateAndEncryptVhdAsync(
        string vhdPath, SensitiveString encryptionKey, string? volumeLabel, CancellationToken ct)
    {
        // The VHD service also receives the key. Its result decides the path: with a letter,
        // encryption is enabled on that letter; without one, the split path uses the volume GUID.
        var vhdResult = await _vhd.CreateAsync(vhdPath, encryptionKey, volumeLabel, ct).ConfigureAwait(false);
        if (!vhdResult.Success)
            return (false, null, "Failed to create disk: " + vhdResult.ErrorMessage);

        // DiskNumber below zero means no disk was reported. The split path is then skipped, and
        // the no-letter branch below cleans up.
        if (vhdResult.VolumeLetter == null && _vhd.SupportsSplitAttach && vhdResult.DiskNumber >= 0)
        {
            // Split-attach: no drive letter yet — encrypt via volume GUID first, then assign.
            var volumeGuidPath = await _vhd.GetVolumeGuidPathAsync(vhdResult.DiskNumber, ct).ConfigureAwait(false);
            if (volumeGuidPath == null)
            {
                await DetachAndDeleteAsync(vhdPath, ct).ConfigureAwait(false);
                return (false, null, "Failed to resolve volume GUID after format");
            }

            var encResult = await _volumeEncryption.EnableAsync(volumeGuidPath, encryptionKey, ct).ConfigureAwait(false);
            if (!encResult.Success)
            {
                await DetachAndDeleteAsync(vhdPath, ct).ConfigureAwait(false);
                return (false, null, "Encryption failed: " + encResult.ErrorMessage);
            }

            // An error here also deletes the new VHD, even though encryption has already been
            // enabled on it.
            var assignedLetter = await _vhd.AssignDriveLetterAsync(vhdResult.DiskNumber, ct).ConfigureAwait(false);
            if (assignedLetter == null)
            {
                await DetachAndDeleteAsync(vhdPath, ct).ConfigureAwait(false);
                return (false, null, "Failed to assign drive letter after encryption");
            }
            return (true, assignedLetter, null);
        }

        // Non-split case with no letter: the VHD is detached and deleted, as on the other failure
        // paths.
        if (vhdResult.VolumeLetter == null)
        {
            await DetachAndDeleteAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null, "Failed to create disk: " + vhdResult.ErrorMessage);
        }

        // Standard path: encryption is enabled directly on the letter the VHD service assigned
        // when it created the disk.
        var standardResult = await _volumeEncryption.EnableAsync(vhdResult.VolumeLetter, encryptionKey, ct).ConfigureAwait(false);
        if (!standardResult.Success)
        {
            await DetachAndDeleteAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null, "Encryption failed: " + standardResult.ErrorMessage);
        }

        return (true, vhdResult.VolumeLetter, null);
    }

    /// <summary>
    /// Detach comes first. An exception from the detach goes to the caller and skips the delete,
    /// while deletion errors are only logged by TryDeleteFile.
    /// </summary>
    private async Task DetachAndDeleteAsync(string vhdPath, CancellationToken ct)
    {
        await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
        TryDeleteFile(vhdPath);
    }

    private async Task TryRenameVolumeAsync(string volumePath, string diskName, CancellationToken ct)
    {
        try
        {
            await _vhd.RenameVolumeAsync(volumePath, diskName, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rename volume {Volume} to '{Name}'", volumePath, diskName);
        }
    }

    /// <summary>
    /// Attach a VHD and unlock its encrypted volume with the given recovery password.
    /// Standard path: attach with a drive letter already assigned, then unlock.
    /// Split-attach: attach without letter → unlock via volume GUID → assign letter.
    /// Returns the volume letter on success, or null on failure (after detaching the VHD).
    /// </summary>
    private async Task<(bool Success, string? VolumeLetter)> TryUnlockVolumeAsync(
        string vhdPath, SensitiveString recoveryPassword, string diskId, CancellationToken ct)
    {
        // The split flow is chosen only by the VHD service's capability, never per slot.
        if (_vhd.SupportsSplitAttach)
        {
            return await TryUnlockSplitFlowAsync(vhdPath, recoveryPassword, ct).ConfigureAwait(false);
        }

        // In this path the attach also takes the key, and it must return a letter before the
        // unlock is tried.
        var vhdResult = await _vhd.AttachAsync(vhdPath, recoveryPassword, ct).ConfigureAwait(false);
        if (!vhdResult.Success || vhdResult.VolumeLetter == null)
        {
            // Detaches only when the attach succeeded; a failed attach leaves nothing to release.
            if (vhdResult.Success)
                await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null);
        }

        // The returned letter comes from the unlock result, not from the attach result.
        var unlockResult = await _volumeEncryption.UnlockAsync(vhdResult.VolumeLetter, recoveryPassword, ct).ConfigureAwait(false);
        if (unlockResult.Success)
            return (true, unlockResult.VolumeLetter);

        await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
        return (false, null);
    }

    /// <summary>
    /// Every failure after a successful attach detaches the VHD before returning, so a slot that
    /// does not open is not left attached while TryMountWithKeyAsync tries the next one.
    /// </summary>
    private async Task<(bool, string?)> TryUnlockSplitFlowAsync(
        string vhdPath, SensitiveString recoveryPassword, CancellationToken ct)
    {
        var attached = await _vhd.AttachWithoutLetterAsync(vhdPath, ct).ConfigureAwait(false);
        if (!attached.Success || attached.DiskNumber < 0)
        {
            if (attached.Success) await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null);
        }

        var volumeGuidPath = await _vhd.GetVolumeGuidPathAsync(attached.DiskNumber, ct).ConfigureAwait(false);
        if (volumeGuidPath == null)
        {
            await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null);
        }

        var unlockResult = await _volumeEncryption.UnlockAsync(volumeGuidPath, recoveryPassword, ct).ConfigureAwait(false);
        if (!unlockResult.Success)
        {
            await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null);
        }

        // The letter is assigned only after the unlock succeeds; if no letter comes back, the
        // volume is detached again.
        var letter = await _vhd.AssignDriveLetterAsync(attached.DiskNumber, ct).ConfigureAwait(false);
        if (letter == null)
        {
            await _vhd.DetachAsync(vhdPath, ct).ConfigureAwait(false);
            return (false, null);
        }

        return (true, letter);
    }

    /// <summary>
    /// Adds the entry and sets DiskMounted, even when other disks were already mounted, and then
    /// saves the mount table.
    /// </summary>
    private async Task RegisterMountAsync(
        string diskId, string vhdPath, string volume, string diskName, CancellationToken ct)
    {
        _session.AddMount(diskId, vhdPath, volume, diskName);
        _session.TransitionTo(AppState.DiskMounted);
        await SyncMountStateAsync(ct).ConfigureAwait(false);
    }

    private async Task SyncMountStateAsync(CancellationToken ct = default)
    {
        // The store is keyed by VHD path, not by disk id; ToDictionary throws ArgumentException if
        // two entries share a path.
        var mounts = _session.Mounts.ToDictionary(kvp => kvp.Value.VhdPath, kvp => kvp.Value.Volume);
        await _activeMountsStore.SaveAsync(mounts, ct).ConfigureAwait(false);
    }

    private void TryDeleteFile(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // Both paths go through Path.GetFullPath, so ".." segments are resolved before the
            // prefix check.
            var vaultsDir = Path.GetFullPath(Storage.AppDataPaths.VaultsDir);

            // Guard against path traversal — only delete files inside the vaults directory
            if (!fullPath.StartsWith(vaultsDir, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Refusing to delete path outside vaults directory: {Path}", path);
                return;
            }

            // Handle both old directory-based slots and new file-based slots
            if (Directory.Exists(fullPath))
                Directory.Delete(fullPath, true);
            else if (File.Exists(fullPath))
                File.Delete(fullPath);
        }
        catch (Exception ex)
        {
            // Any exception, whether from path normalization or from the deletion itself, is
            // logged here and not passed on.
            _logger.LogWarning(ex, "Failed to delete file: {Path}", path);
        }
    }
}
