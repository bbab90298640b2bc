/*
 * Unit tests for the GUI layer. The first class tests the value converters that the disk cards
 * bind to. The second tests MainViewModel against NSubstitute substitutes of its services,
 * together with a real AppSession and MountWatcherService. The third tests that the mount watcher
 * drops sessions whose mount folder has vanished. Each test builds what it needs in its own class
 * instance, because xUnit creates a new instance for every test method.
 */
using System.Globalization;
using System.Net;
using Avalonia.Media;
using Lucide.Avalonia;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using NSubstitute.ExceptionExtensions;
using VallaDor.Desktop.Core.Exceptions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Gui.Converters;
using VallaDor.Desktop.Gui.Services;
using VallaDor.Desktop.Gui.ViewModels;

namespace VallaDor.Desktop.Tests;

public class DiskCardConverterTests
{
    /// <summary>
    /// Every card gets id "d1", name "Work" and mode "zero_knowledge"; only the third DiskInfo
    /// argument, adminLocked, is varied here.
    /// </summary>
    private static DiskItemViewModel Item(bool adminLocked = false) =>
        new(new DiskInfo("d1", "Work", adminLocked, null, true, false, 0, null, "online", DateTimeOffset.UtcNow, [], "zero_knowledge"));

    /// <summary>
    /// Calls a multi-value converter with target type object, no parameter and the invariant
    /// culture, which is how these bindings reach it.
    /// </summary>
    private static object? Multi(Avalonia.Data.Converters.IMultiValueConverter c, params object?[] values) =>
        c.Convert(values, typeof(object), null, CultureInfo.InvariantCulture);

    [Fact]
    public void MountAndUnmount_FollowTheMountedSet()
    {
        var item = Item();
        IReadOnlyCollection<string> mounted = new HashSet<string> { "d1" };
        IReadOnlyCollection<string> none = new HashSet<string>();
        // The pair must flip as the set changes: with d1 in the set the mount-side converter gives
        // true and the other false, and an empty set gives the reverse.
        Assert.Equal((true, false), (Multi(ContainsConverter.Instance, item.Status, mounted), Multi(NotContainsConverter.Instance, item.Status, mounted)));
        Assert.Equal((false, true), (Multi(ContainsConverter.Instance, item.Status, none), Multi(NotContainsConverter.Instance, item.Status, none)));
        // Before the window's view model is reached neither button shows.
        Assert.Equal((false, false), (Multi(ContainsConverter.Instance, item.Status, null), Multi(NotContainsConverter.Instance, item.Status, null)));
    }

    [Fact]
    public void Badge_IsRedLockedGreenMountedGreyOtherwise()
    {
        // Each brush converter gets two booleans, and its result is cast to a solid brush whose
        // colour must equal the parsed ThemeColors constant.
        Assert.Equal(LucideIconKind.Lock, Multi(DiskLockIconKindConverter.Instance, Item(adminLocked: true).IsEncrypted, true));
        Assert.Equal(Color.Parse(ThemeColors.LockedBg), ((ISolidColorBrush)Multi(DiskStatusBgConverter.Instance, true, false)!).Color);
        Assert.Equal(Color.Parse(ThemeColors.MountedIcon), ((ISolidColorBrush)Multi(DiskLockIconColorConverter.Instance, false, true)!).Color);
        Assert.Equal(Color.Parse(ThemeColors.DefaultBorder), ((ISolidColorBrush)Multi(DiskStatusBorderConverter.Instance, false, false)!).Color);
    }

    [Fact]
    public void EncryptionModeItems_ShowOnlyForTheirMode()
    {
        var equals = StringEqualsConverter.Instance;
        // The value is compared with the converter parameter, so a menu item bound with parameter
        // "managed" shows only for managed disks.
        Assert.Equal(true, equals.Convert("managed", typeof(bool), "managed", CultureInfo.InvariantCulture));
        Assert.Equal(false, equals.Convert("zero_knowledge", typeof(bool), "managed", CultureInfo.InvariantCulture));
    }
}

public class MainViewModelTests
{
    private readonly IApiClient _api = Substitute.For<IApiClient>();
    private readonly IDiskOperationService _ops = Substitute.For<IDiskOperationService>();
    private readonly ISessionService _sessions = Substitute.For<ISessionService>();
    private readonly IFileManagerService _files = Substitute.For<IFileManagerService>();
    private readonly ICrashReportingConsent _consent = Substitute.For<ICrashReportingConsent>();
    /// <summary>
    /// A real session, so mounts recorded inside substitute callbacks are visible to the view
    /// model.
    /// </summary>
    private readonly AppSession _session = new();
    private readonly MainViewModel _vm;

    public MainViewModelTests()
    {
        // The watcher is real, but disk discovery is substituted, so it finds nothing on its own.
        _vm = new MainViewModel(_api, _ops, _sessions, Substitute.For<IConnectionManager>(),
            new MountWatcherService(_session, Substitute.For<IDiskDiscoveryService>(), NullLogger<MountWatcherService>.Instance),
            _files, _session, NullLogger<MainViewModel>.Instance, _consent, Substitute.For<IUpdateService>());
    }

    /// <summary>
    /// Both modes carry the same salt string and KDF parameters; only the zero-knowledge path
    /// passes them on to the unlock call.
    /// </summary>
    private static DiskItemViewModel Disk(string mode) => new(new DiskInfo("d1", "Work", false, null, true, false, 0, null, "online",
        DateTimeOffset.UtcNow, [], mode, "c2FsdA==", new KdfParamsDto("argon2id", 1024, 1, 1, 64)));

    /// <summary>
    /// The same steps the UI takes: request the mount (which opens the password dialog), fill in
    /// the password, then await submit.
    /// </summary>
    private async Task MountAsync(DiskItemViewModel item, string password)
    {
        _vm.MountDiskRequested.Execute(item);
        _vm.PasswordDialog.Password = password;
        await _vm.PasswordDialog.SubmitCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Mount_UsesTheKeyPathOfTheDisksMode_AndRevealsTheVolume()
    {
        // The substitute records the mount in the shared session before it returns, so d1 can then
        // appear in LockedDiskIds.
        _ops.UnlockZkDiskAsync("d1", "pw", "c2FsdA==", Arg.Any<KdfParamsDto>(), "Work", Arg.Any<CancellationToken>())
            .Returns(ci => { _session.AddMount("d1", "/img", "/Volumes/Work"); return new DiskOperationResult(true, Value: "/Volumes/Work"); });
        await MountAsync(Disk("zero_knowledge"), "pw");
        // A zero-knowledge disk must never fall back to the managed unlock call.
        await _ops.DidNotReceiveWithAnyArgs().UnlockDiskAsync(default!, default!);
        _files.Received().TryReveal("/Volumes/Work");
        Assert.Contains("d1", _vm.LockedDiskIds);
        Assert.False(_vm.PasswordDialog.IsVisible);

        // A managed disk goes through UnlockDiskAsync instead, and a failed result keeps the
        // dialog open with the service's error text.
        _ops.UnlockDiskAsync("d1", "pw", "Work", Arg.Any<CancellationToken>()).Returns(new DiskOperationResult(false, Error: "Failed to unlock any volume."));
        await MountAsync(Disk("managed"), "pw");
        Assert.Equal("Failed to unlock any volume.", _vm.PasswordDialog.ErrorMessage);
        Assert.True(_vm.PasswordDialog.IsVisible);
    }

    [Fact]
    public async Task Submit_RegistersAMissingDeviceAndRetriesOnce()
    {
        var calls = 0;
        // The first call throws DEVICE_NOT_FOUND and the second succeeds, so the action runs twice
        // and the device is registered exactly once in between.
        await _vm.RunDialogAsync(_vm.PasswordDialog, () => ++calls == 1
            ? throw new VallaDorApiException(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND", "gone")
            : Task.CompletedTask, retryOnDeviceNotFound: true);
        Assert.Equal(2, calls);
        await _sessions.Received(1).RegisterDeviceAsync(Arg.Any<CancellationToken>());

        // With the retry flag off, the error is shown as "message (code)", and IsBusy is cleared
        // even though the action threw.
        await _vm.RunDialogAsync(_vm.PasswordDialog, () => throw new VallaDorApiException(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND", "gone"), false);
        Assert.Equal("gone (DEVICE_NOT_FOUND)", _vm.PasswordDialog.ErrorMessage);
        Assert.False(_vm.IsBusy);
    }

    [Fact]
    public async Task ExpiredSession_RaisesSessionExpired()
    {
        var expired = 0;
        _vm.SessionExpired += () => expired++;
        // Every GetDisksAsync call fails with 401, so loading the list raises SessionExpired once
        // and the failing dialog action raises it again, for a count of 2.
        _api.GetDisksAsync().ThrowsAsyncForAnyArgs(new VallaDorApiException(HttpStatusCode.Unauthorized, "UNAUTHORIZED", "no"));
        await _vm.LoadDisksCommand.ExecuteAsync(null);
        await _vm.RunDialogAsync(_vm.CreateDialog, () => throw new VallaDorApiException(HttpStatusCode.Unauthorized, "UNAUTHORIZED", "no"), false);
        Assert.Equal(2, expired);
    }

    [Fact]
    public async Task Consent_IsAskedOnlyUntilAnswered()
    {
        _vm.ShowConsentIfNeeded();
        Assert.True(_vm.ShowConsentPrompt);
        await _vm.DeclineConsentCommand.ExecuteAsync(null);
        await _consent.Received().SetEnabledAsync(false, Arg.Any<CancellationToken>());
        // Once the consent service reports an answer, the prompt stays hidden.
        _consent.HasResponded.Returns(true);
        _vm.ShowConsentIfNeeded();
        Assert.False(_vm.ShowConsentPrompt);
    }

    [Fact]
    public async Task Upgrade_ShowsTheRecoveryKeyEvenWhenMountingAfterwardsFailed()
    {
        // Migration reports failure but still returns a recovery key, and the key must be shown
        // because the disk has already changed mode.
        _ops.MigrateToZkAsync("d1", "pw", null, "Work", Arg.Any<CancellationToken>())
            .Returns(new ZkMigrationResult(false, RecoveryKey: "KEY", Error: "mount failed"));
        _vm.UpgradeEncryptionRequested.Execute(Disk("managed"));
        _vm.PasswordDialog.Password = "pw";
        await _vm.PasswordDialog.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("KEY", _vm.NewRecoveryKey);
        Assert.True(_vm.ShowNewRecoveryKey);
        Assert.Contains("mounting failed", _vm.ToastMessage);
    }
}

public class MountWatcherTests
{
    [Fact]
    public void AVolumeGoneOutsideTheApp_IsDroppedFromTheSession()
    {
        // A temp folder that exists and a subfolder path that does not; both mounts share the
        // image "/img", which discovery still reports, so only the missing mount folder decides
        // which one is lost.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var discovery = Substitute.For<IDiskDiscoveryService>();
        discovery.FindSlots(Arg.Any<string>()).Returns(["/img"]);
        var session = new AppSession();
        session.AddMount("here", "/img", dir);
        session.AddMount("gone", "/img", Path.Combine(dir, "missing"));
        var watcher = new MountWatcherService(session, discovery, NullLogger<MountWatcherService>.Instance);
        var lost = new List<string>();
        watcher.MountLost += lost.Add;

        // CheckOnce returns the lost disk ids and raises MountLost for each of them; the mount
        // whose folder exists stays in the session.
        Assert.Equal(["gone"], watcher.CheckOnce());
        Assert.Equal(["gone"], lost);
        Assert.True(session.HasMountByDiskId("here"));
    }
}
