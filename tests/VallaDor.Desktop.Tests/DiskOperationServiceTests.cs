/*
 * Tests DiskOperationService with a substituted IApiClient and mounts store, and with a real
 * FolderVhdService, a DiskDiscoveryService over the vaults directory, an RsaCryptoProvider, and a
 * session already at DeviceRegistered with its own RSA key. Managed disks receive a key wrapped
 * for that RSA key. Zero-knowledge disks are unlocked and recovered by serving back the blobs the
 * service itself sent. Deletion and lock-all are followed through their two-step and failure
 * paths. Each test instance gets a new disk id, and Dispose deletes every slot directory found for
 * it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using NSubstitute.ExceptionExtensions;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Infrastructure.Platform.MacOS;
using VallaDor.Desktop.Infrastructure.Security;
using VallaDor.Desktop.Infrastructure.Services;
using VallaDor.Desktop.Infrastructure.Storage;

namespace VallaDor.Desktop.Tests;

public sealed class DiskOperationServiceTests : IDisposable
{
    private readonly IApiClient _api = Substitute.For<IApiClient>();
    /// <summary>
    /// This service records attached images and can be told to fail detaches; the tests use both.
    /// </summary>
    private readonly FolderVhdService _vhd = new();
    private readonly IActiveMountsStore _store = Substitute.For<IActiveMountsStore>();
    private readonly AppSession _session = new();
    private readonly DiskDiscoveryService _discovery = new(AppDataPaths.VaultsDir);
    private readonly DiskOperationService _ops;
    private readonly string _diskId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Walks the session through the transition table to DeviceRegistered, with a DeviceId and an
    /// RSA key, so every operation starts from a registered device.
    /// </summary>
    public DiskOperationServiceTests()
    {
        Directory.CreateDirectory(AppDataPaths.VaultsDir);
        _session.TransitionTo(AppState.SignedOut);
        _session.TransitionTo(AppState.Authenticated);
        _session.TransitionTo(AppState.DeviceRegistered);
        _session.DeviceId = "dev1";
        _session.Identity.SetRsa(RSA.Create(2048));
        _ops = new DiskOperationService(_api, new RsaCryptoProvider(), new NoOpVolumeEncryptionService(), _vhd,
            _discovery, _store, _session, NullLogger<DiskOperationService>.Instance);
    }

    public void Dispose()
    {
        // Removes every slot found for this test's disk id, so images don't pile up in the vaults
        // directory.
        foreach (var slot in _discovery.FindSlots(_diskId)) Directory.Delete(slot, true);
    }

    /// <summary>
    /// Encrypts the disk key with the session's RSA key using OAEP-SHA256 and encodes it in base64,
    /// the form in which the server hands the wrapped key to this device.
    /// </summary>
    private string WrapForDevice(string diskKey) => Convert.ToBase64String(
        _session.Identity.Rsa!.Encrypt(Encoding.UTF8.GetBytes(diskKey), RSAEncryptionPadding.OaepSHA256));

    private static CreateDiskResult Disk(string id) => new(id, "Work", DateTimeOffset.UtcNow);

    [Fact]
    public async Task ManagedDisk_CreateLockUnlock()
    {
        // The same wrapped key answers both the create call and the later key request for password
        // pw on dev1.
        var wrapped = WrapForDevice("111111-222222");
        _api.CreateDiskAsync(Arg.Any<CreateDiskRequest>(), Arg.Any<CancellationToken>()).Returns(new CreateDiskResponse(Disk(_diskId), wrapped));
        _api.GetDiskKeyAsync(_diskId, "pw", "dev1", Arg.Any<CancellationToken>()).Returns(new GetDiskKeyResponse(wrapped, []));

        var created = await _ops.CreateDiskAsync("Work", "pw");
        Assert.True(created.Success);
        // After creation, the disk is mounted from its slot 1 path and the session is DiskMounted.
        Assert.Equal(_discovery.GetSlot1Path(_diskId), _session.Mounts[_diskId].VhdPath);
        Assert.Equal(AppState.DiskMounted, _session.State);

        // Locking the only mount detaches it and returns the session to DeviceRegistered; a second
        // lock fails because nothing is mounted.
        Assert.True((await _ops.LockDiskAsync(_diskId)).Success);
        Assert.Equal(AppState.DeviceRegistered, _session.State);
        Assert.Empty(_vhd.Attached);
        Assert.False((await _ops.LockDiskAsync(_diskId)).Success);

        // Unlock mounts at /Volumes plus the slot's file name and reuses the existing slot rather
        // than adding one. The store is then saved with exactly one mount.
        var unlocked = await _ops.UnlockDiskAsync(_diskId, "pw", "Work");
        Assert.True(unlocked.Success);
        Assert.Equal("/Volumes/" + Path.GetFileName(_discovery.GetSlot1Path(_diskId)), unlocked.Value);
        Assert.Single(_discovery.FindSlots(_diskId));
        await _store.Received().SaveAsync(Arg.Is<IReadOnlyDictionary<string, string>>(m => m.Count == 1), Arg.Any<CancellationToken>());
    }

    [Fact]
    public async Task ManagedDisk_WrongPasswordIsRefusedByTheServer()
    {
        // The server's refusal propagates as the exception, and no mount is recorded.
        _api.GetDiskKeyAsync(_diskId, "bad", "dev1", Arg.Any<CancellationToken>())
            .ThrowsAsync(new VallaDorApiException(HttpStatusCode.Forbidden, "INVALID_PASSWORD", "Invalid password"));
        await Assert.ThrowsAsync<VallaDorApiException>(() => _ops.UnlockDiskAsync(_diskId, "bad"));
        Assert.Equal(0, _session.MountCount);
    }

    [Fact]
    public async Task CreateFailure_ReportsTheToolsError()
    {
        _api.CreateDiskAsync(Arg.Any<CreateDiskRequest>(), Arg.Any<CancellationToken>()).Returns(new CreateDiskResponse(Disk(_diskId), WrapForDevice("k")));
        var vhd = Substitute.For<IVhdService>();
        // Image creation fails; the result carries the tool's message after its prefix, and
        // nothing is mounted.
        vhd.CreateAsync(default!).ReturnsForAnyArgs(new VhdResult(false, ErrorMessage: "no space"));
        var ops = new DiskOperationService(_api, new RsaCryptoProvider(), new NoOpVolumeEncryptionService(), vhd,
            _discovery, _store, _session, NullLogger<DiskOperationService>.Instance);

        var result = await ops.CreateDiskAsync("Work", "pw");
        Assert.False(result.Success);
        Assert.Equal("Failed to create disk: no space", result.Error);
        Assert.Equal(0, _session.MountCount);
    }

    [Fact]
    public async Task ZeroKnowledgeDisk_CreateUnlockAndRecover()
    {
        CreateZkDiskRequest? created = null;
        // Arg.Do captures the create request, so its blobs can be served back on later calls.
        _api.CreateZkDiskAsync(Arg.Do<CreateZkDiskRequest>(r => created = r), Arg.Any<CancellationToken>()).Returns(new CreateZkDiskResponse(Disk(_diskId)));
        var creation = await _ops.CreateZkDiskAsync("Work", "Strong-Pass-1");
        Assert.True(creation.Success);
        Assert.Equal(_diskId, creation.DiskId);
        Assert.NotNull(creation.VolumeLetter);
        Assert.Null(created!.OrgRecoveryEncryptedDek);
        await _ops.LockAllAsync();

        // The server hands the blobs back only for the auth-key hash it stored.
        var blobs = (Dek: created.EncryptedDek, Salt: created.KdfSalt, Hash: created.AuthKeyHash, Recovery: created.RecoveryEncryptedDek);
        // Blobs are served only when the request's auth-key hash matches the stored one. A wrong
        // password derives a different hash and gets INVALID_AUTH.
        _api.GetZkDiskKeyAsync(_diskId, Arg.Any<GetZkDiskKeyRequest>(), Arg.Any<CancellationToken>()).Returns(ci =>
            ci.Arg<GetZkDiskKeyRequest>().AuthKeyHash == blobs.Hash
                ? new GetZkDiskKeyResponse(blobs.Dek, created.EncryptedDiskKey, blobs.Salt, created.KdfParams, true, [])
                : throw new VallaDorApiException(HttpStatusCode.Forbidden, "INVALID_AUTH", "Invalid password"));
        _api.GetZkRecoveryBlobsAsync(_diskId, Arg.Any<CancellationToken>()).Returns(_ => new ZkRecoveryBlobsResponse(blobs.Recovery, created.EncryptedDiskKey));
        // Recovery overwrites the stored blobs, so later unlocks and the second recovery must work
        // with the new password and the new recovery key.
        _api.RecoverZkDiskAsync(_diskId, Arg.Do<RecoverZkDiskRequest>(r => blobs = (r.NewEncryptedDek, r.NewKdfSalt, r.NewAuthKeyHash, r.NewRecoveryEncryptedDek)), Arg.Any<CancellationToken>())
            .Returns(Task.CompletedTask);

        await Assert.ThrowsAsync<VallaDorApiException>(() => _ops.UnlockZkDiskAsync(_diskId, "wrong", created.KdfSalt, created.KdfParams));
        Assert.True((await _ops.UnlockZkDiskAsync(_diskId, "Strong-Pass-1", created.KdfSalt, created.KdfParams)).Success);
        await _ops.LockAllAsync();

        // A wrong recovery key fails with a CryptographicException.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => _ops.RecoverZkDiskAsync(_diskId, "1111", "New-Pass-2", created.KdfSalt, created.KdfParams));
        var recovered = await _ops.RecoverZkDiskAsync(_diskId, creation.RecoveryKey!, "New-Pass-2", created.KdfSalt, created.KdfParams);
        // Each recovery issues a new recovery key. The second recovery succeeds only with the key
        // the first one issued.
        Assert.NotEqual(creation.RecoveryKey, recovered.NewRecoveryKey);
        Assert.True((await _ops.UnlockZkDiskAsync(_diskId, "New-Pass-2", created.KdfSalt, created.KdfParams)).Success);
        await _ops.LockAllAsync();
        var again = await _ops.RecoverZkDiskAsync(_diskId, recovered.NewRecoveryKey!, "Third-Pass-3", created.KdfSalt, created.KdfParams);
        Assert.True(again.Success);
    }

    [Fact]
    public async Task Delete_WaitsForTheEmailedCodeThenRemovesTheImage()
    {
        _api.CreateDiskAsync(Arg.Any<CreateDiskRequest>(), Arg.Any<CancellationToken>()).Returns(new CreateDiskResponse(Disk(_diskId), WrapForDevice("k")));
        await _ops.CreateDiskAsync("Work", "pw");
        // The call without a code answers email_sent and keeps the image; the confirming call with
        // code 123456 answers deleted, after which the slots and the mount are gone.
        _api.DeleteDiskAsync(_diskId, "acct", null, null, Arg.Any<CancellationToken>()).Returns(new DeleteDiskResponse("email_sent"));
        _api.DeleteDiskAsync(_diskId, "acct", null, "123456", Arg.Any<CancellationToken>()).Returns(new DeleteDiskResponse("deleted"));

        var first = await _ops.DeleteDiskAsync(_diskId, "acct");
        Assert.Equal("email_sent", first.Message);
        Assert.Single(_discovery.FindSlots(_diskId));

        Assert.True((await _ops.ConfirmDeleteDiskAsync(_diskId, "acct", "123456")).Success);
        Assert.Empty(_discovery.FindSlots(_diskId));
        Assert.Equal(0, _session.MountCount);
    }

    [Fact]
    public async Task LockAll_KeepsADiskWhoseDetachFailed_SoItCanBeLockedLater()
    {
        // A mount whose detach is forced to fail stays in the session, the state stays
        // DiskMounted, and the store keeps its path-to-volume entry, so a later lock-all can
        // retry.
        _session.AddMount("x", "/nowhere", "/Volumes/x");
        _session.TransitionTo(AppState.DiskMounted);
        _vhd.FailDetach = true;
        await _ops.LockAllAsync();
        Assert.True(_session.HasMountByDiskId("x"));
        Assert.Equal(AppState.DiskMounted, _session.State);
        await _store.Received().SaveAsync(Arg.Is<IReadOnlyDictionary<string, string>>(m => m["/nowhere"] == "/Volumes/x"), Arg.Any<CancellationToken>());

        // Once detaching succeeds, the kept mount is removed and the state returns to
        // DeviceRegistered.
        _vhd.FailDetach = false;
        await _ops.LockAllAsync();
        Assert.Equal(0, _session.MountCount);
        Assert.Equal(AppState.DeviceRegistered, _session.State);
    }
}
