/*
 * Tests session restore, registration and sign-out, identity key persistence, and local storage
 * helpers, using an in-memory storage double and NSubstitute mocks for the API client. The session
 * tests share one MemoryStorage, mocked IApiClient and AppSession through the constructor. The
 * identity tests run two IdentityService instances over one storage to check that a key is reused
 * and that an old key format is converted. The storage tests use temporary directories for slot
 * discovery and consent, and parse hdiutil output as plain strings.
 */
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

public class SessionServiceTests
{
    private readonly MemoryStorage _storage = new();
    private readonly IApiClient _api = Substitute.For<IApiClient>();
    private readonly AppSession _session = new();
    private readonly SessionService _service;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with empty storage and a
    /// session already moved to SignedOut.
    /// </summary>
    public SessionServiceTests()
    {
        _session.TransitionTo(AppState.SignedOut);
        _service = new SessionService(_storage, _api, _session, NullLogger<SessionService>.Instance);
    }

    [Fact]
    public async Task Restore_DependsOnWhatWasSaved()
    {
        // With no token.dat saved, restore reports false.
        Assert.False(await _service.TryRestoreAsync());

        await _storage.WriteAsync("token.dat", "tok"u8.ToArray());
        Assert.True(await _service.TryRestoreAsync());
        Assert.Equal(AppState.Authenticated, _session.State);
        _api.Received().SetBearerToken("tok");

        // token.dat from the previous step is still stored, so adding a device id lets the same
        // call go one state further.
        await _storage.WriteAsync("deviceId.dat", "dev1"u8.ToArray());
        Assert.True(await _service.TryRestoreAsync());
        Assert.Equal((AppState.DeviceRegistered, "dev1"), (_session.State, _session.DeviceId));
    }

    [Fact]
    public async Task Restore_DropsUnreadableFiles()
    {
        var storage = Substitute.For<ISecureStorage>();
        // Only reading token.dat is set up to throw, yet the test expects deviceId.dat to be
        // deleted as well.
        storage.ReadAsync("token.dat", Arg.Any<CancellationToken>()).ThrowsAsync(new CryptographicException());
        var service = new SessionService(storage, _api, _session, NullLogger<SessionService>.Instance);
        Assert.False(await service.TryRestoreAsync());
        await storage.Received().DeleteAsync("deviceId.dat", Arg.Any<CancellationToken>());
    }

    [Fact]
    public async Task Register_StoresTheDeviceAndRefusesAnotherAccountsKey()
    {
        // The session identity needs an RSA key, because the mock matches only a PEM public key
        // argument together with the machine name.
        _session.Identity.SetRsa(RSA.Create(2048));
        await _service.SaveTokenAsync("tok");
        _api.RegisterDeviceAsync(Arg.Is<string>(p => p.StartsWith("-----BEGIN PUBLIC KEY-----")), Environment.MachineName, Arg.Any<CancellationToken>())
            .Returns(new RegisterDeviceResponse(new DeviceResponse("dev9", "host", DateTimeOffset.UtcNow)));
        Assert.True(await _service.RegisterDeviceAsync());
        // The device id from the response is stored as UTF-8 text under deviceId.dat.
        Assert.Equal("dev9", Encoding.UTF8.GetString(_storage.Files["deviceId.dat"]));

        // ThrowsAsyncForAnyArgs overrides the earlier setup, so every later registration gets a
        // 409 carrying DEVICE_ALREADY_REGISTERED, and the service must return false instead of
        // throwing.
        _api.RegisterDeviceAsync(default!, default!).ThrowsAsyncForAnyArgs(
            new VallaDorApiException(System.Net.HttpStatusCode.Conflict, "DEVICE_ALREADY_REGISTERED", "taken"));
        Assert.False(await _service.RegisterDeviceAsync());
    }

    [Fact]
    public async Task SignOut_ClearsTokenFilesAndSession()
    {
        await _service.SaveTokenAsync("tok");
        await _service.SaveDeviceIdAsync("dev1");
        await _service.SignOutAsync();
        // Sign-out must remove both token.dat and deviceId.dat, and it must also call the server.
        Assert.Empty(_storage.Files);
        Assert.Equal((AppState.SignedOut, null), (_session.State, _session.BearerToken));
        await _api.Received().SignOutAsync(Arg.Any<CancellationToken>());
    }
}

public class IdentityServiceTests
{
    [Fact]
    public async Task Identity_IsCreatedOnceThenLoaded()
    {
        var storage = new MemoryStorage();
        var crypto = new RsaCryptoProvider(2048);
        var first = new AppSession();
        await new IdentityService(storage, crypto, first, NullLogger<IdentityService>.Instance).InitializeAsync();
        var second = new AppSession();
        // The second service reads the key the first one wrote to the shared storage, so equal
        // public keys show that no new key was generated.
        await new IdentityService(storage, crypto, second, NullLogger<IdentityService>.Instance).InitializeAsync();
        Assert.Equal(first.Identity.ExportPublicKeyPem(), second.Identity.ExportPublicKeyPem());
    }

    [Fact]
    public async Task LegacyPemIdentity_IsRewrittenAsDer()
    {
        using var rsa = RSA.Create(2048);
        var storage = new MemoryStorage();
        // identity.dat is seeded with PKCS#8 PEM text; after initialization the file must hold the
        // raw PKCS#8 DER bytes of the same key.
        await storage.WriteAsync("identity.dat", Encoding.UTF8.GetBytes(rsa.ExportPkcs8PrivateKeyPem()));
        var session = new AppSession();
        await new IdentityService(storage, new RsaCryptoProvider(2048), session, NullLogger<IdentityService>.Instance).InitializeAsync();
        Assert.Equal(rsa.ExportSubjectPublicKeyInfoPem(), session.Identity.ExportPublicKeyPem());
        Assert.Equal(rsa.ExportPkcs8PrivateKey(), storage.Files["identity.dat"]);
    }
}

public class StorageTests
{
    [Fact]
    public async Task ActiveMounts_RoundTripAndEmptyDeletes()
    {
        var storage = new MemoryStorage();
        var store = new ActiveMountsStore(storage, NullLogger<ActiveMountsStore>.Instance);
        await store.SaveAsync(new Dictionary<string, string> { ["/v/a"] = "/Volumes/a" });
        Assert.True(await store.ExistsAsync());
        Assert.Equal("/Volumes/a", (await store.LoadAsync())["/v/a"]);
        // Saving an empty map deletes the stored state instead of writing an empty one.
        await store.SaveAsync(new Dictionary<string, string>());
        Assert.False(await store.ExistsAsync());

        // Unparseable content in state.dat loads as an empty map rather than throwing.
        await storage.WriteAsync("state.dat", "not json"u8.ToArray());
        Assert.Empty(await store.LoadAsync());
    }

    [Fact]
    public void DiskDiscovery_FillsSlotOneThenSlotTwo()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var discovery = new DiskDiscoveryService(dir);
        Assert.Empty(discovery.FindSlots("d1"));
        // With no slot taken, the first free path is slot one's.
        var slot1 = discovery.GetEmptySlotPath("d1")!;
        Assert.Equal(discovery.GetSlot1Path("d1"), slot1);
        Directory.CreateDirectory(slot1);
        var slot2 = discovery.GetEmptySlotPath("d1")!;
        // Slot two's file name is 16 lowercase hex characters plus .dat, and it differs between
        // device ids.
        Assert.Matches("^[0-9a-f]{16}\\.dat$", Path.GetFileName(slot2));
        File.WriteAllText(slot2, "");
        // Slots are returned in order, and once both exist no free path remains.
        Assert.Equal([slot1, slot2], discovery.FindSlots("d1"));
        Assert.Null(discovery.GetEmptySlotPath("d1"));
        Assert.NotEqual(discovery.DeriveSlot2FileName("d1"), discovery.DeriveSlot2FileName("d2"));
    }

    [Fact]
    public async Task CrashConsent_IsUnansweredUntilSavedThenPersists()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A fresh directory has no saved answer; a separate instance on the same directory must
        // read back the saved choice.
        Assert.False(new CrashReportingConsent(dir).HasResponded);
        await new CrashReportingConsent(dir).SetEnabledAsync(true);
        var reloaded = new CrashReportingConsent(dir);
        Assert.True(reloaded.HasResponded && reloaded.IsEnabled);
    }

    /// <summary>
    /// Cases: trailing spaces are trimmed while inner spaces are kept, a first line without a mount
    /// point is skipped, and output with no mount point yields null.
    /// </summary>
    [Theory]
    [InlineData("/dev/disk4s1\t48100000000000\tApple_APFS\t/Volumes/My Disk  \n", "/Volumes/My Disk")]
    [InlineData("/dev/disk4\tGUID_partition_scheme\t\n/dev/disk4s1\tApple_APFS\t/Volumes/Work\n", "/Volumes/Work")]
    [InlineData("/dev/disk4\tGUID_partition_scheme\n", null)]
    public void Hdiutil_MountPointIsParsedFromAttachOutput(string output, string? expected) =>
        Assert.Equal(expected, HdiutilDiskService.ParseMountPoint(output));
}
