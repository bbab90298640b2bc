/*
 * Runs the GUI's disk jobs end to end through its view models, without a window. Each test signs
 * in an account on a chosen server, takes the GuiServiceFacade from the program and builds a
 * MainViewModel from it. It then drives the dialogs by setting properties and awaiting their
 * commands, waiting for the disk reload that a finished dialog starts before it reads the cards.
 * Checks combine view-model state with the real volume folders under /Volumes. Each test starts
 * with a new keychain, and DisposeAsync disposes the view model, locks every disk and then
 * disposes the program, in that order.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Gui;
using VallaDor.Desktop.Gui.Services;
using VallaDor.Desktop.Gui.ViewModels;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// The GUI's jobs through its view models, built as App.axaml.cs builds them from the program's
/// services, against the stand-ins.
/// </summary>
[Collection("Program")]
public sealed class GuiJobTests(StubEnvironment env) : IAsyncLifetime
{
    private const string Password = "Str0ng!Passw0rd#1";
    private const string NewPassword = "N3w-Passw0rd!#2";
    private readonly string _account = "user-" + Guid.NewGuid().ToString("N");
    private readonly string _disk = "G" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Set by StartAsync, or directly by the sign-in test, before any use.
    /// </summary>
    private ServiceProvider _program = null!;
    private GuiServiceFacade _services = null!;
    private MainViewModel _vm = null!;

    private Task StartAsync(StubServer server)
    {
        _program = env.CreateProgram(server);
        _services = _program.GetRequiredService<GuiServiceFacade>();
        // The returned task completes once the account is signed in on this program.
        return env.SignInAsync(_program, _account);
    }

    public Task InitializeAsync()
    {
        StubEnvironment.NewKeychain();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Null-conditional because the sign-in test never opens the main window.
        _vm?.Dispose();
        await _services.DiskOps.LockAllAsync();
        await _program.DisposeAsync();
    }

    private async Task<MainViewModel> MainWindowAsync()
    {
        // Each call builds a new view model with its own mount watcher and stores it in _vm for
        // Card, Mounted and DisposeAsync.
        _vm = new MainViewModel(_services.Api, _services.DiskOps, _services.SessionService, _services.Connection,
            new MountWatcherService(_services.Session, _services.Discovery, NullLogger<MountWatcherService>.Instance),
            _services.FileManager, _services.Session, NullLogger<MainViewModel>.Instance,
            _services.CrashReportingConsent, _services.UpdateService);
        // Awaited so the view model has started before any test reads its cards.
        await _vm.StartAsync();
        return _vm;
    }

    private DiskItemViewModel Card(string name) => _vm.Disks.Single(d => d.DisplayName == name);

    /// <summary>The reload a finished dialog starts; the cards are current once it has run.</summary>
    private Task DisksReloadedAsync() => _vm.LoadDisksCommand.ExecutionTask!;

    /// <summary>
    /// Drives the whole create dialog, fails with the dialog's error if no recovery key appears,
    /// confirms the key and returns it for later recovery.
    /// </summary>
    private async Task<string> CreateAsync(string name)
    {
        var create = _vm.CreateDialog;
        create.OpenCommand.Execute(null);
        create.Name = name;
        create.MasterPassword = create.ConfirmPassword = Password;
        await create.SubmitCommand.ExecuteAsync(null);
        Assert.True(create.ShowRecoveryKey, create.ErrorMessage);
        var recoveryKey = create.RecoveryKey;
        create.RecoveryKeyConfirmed = true;
        create.ConfirmRecoveryKeyCommand.Execute(null);
        return recoveryKey;
    }

    private async Task PasswordDialogAsync(Action<DiskItemViewModel> open, string name, string password)
    {
        open(Card(name));
        _vm.PasswordDialog.Password = password;
        await _vm.PasswordDialog.SubmitCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// True only when the view model lists the disk id and the volume folder exists, so both the
    /// model and the system agree.
    /// </summary>
    private bool Mounted(string name) => _vm.LockedDiskIds.Contains(Card(name).Id) && Directory.Exists("/Volumes/" + name);

    [Fact]
    public async Task SignInWindow_ShowsTheCode_ThenOpensTheMainWindowWithTheDeviceRegistered()
    {
        // No sign-in here: identity is initialised and the session is set to SignedOut, so the
        // device flow starts from scratch.
        _program = env.CreateProgram(env.Plain);
        _services = _program.GetRequiredService<GuiServiceFacade>();
        await _services.Identity.InitializeAsync();
        _services.Session.TransitionTo(AppState.SignedOut);
        using var flow = new DeviceFlowViewModel(_services.Api, _services.SessionService, _services.Browser, _services.Session);
        var succeeded = false;
        flow.LoginSucceeded += () => succeeded = true;

        var seen = env.OpenedLinks().Length;
        // Started without awaiting, because the flow waits for approval; the approval comes from
        // the environment while the command is still running.
        var denied = flow.StartFlowCommand.ExecuteAsync(null);
        await env.ApproveNextCodeAsync(seen, _account, deny: true);
        await denied;
        Assert.True(flow.ShowAccessDenied && !flow.ShowSignInButton);

        var approved = flow.StartFlowCommand.ExecuteAsync(null);
        await env.ApproveNextCodeAsync(seen + 1, _account);
        await approved;
        // The user code must have the form of four capitals, a dash and four capitals.
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", flow.UserCode);
        Assert.True(succeeded);
        Assert.Equal(AppState.DeviceRegistered, _services.Session.State);
    }

    [Fact]
    public async Task Create_RefusesAWeakPassword_ThenCreatesMountsAndRevealsOnlyOnceTheKeyIsConfirmed()
    {
        await StartAsync(env.Plain);
        await MainWindowAsync();
        var create = _vm.CreateDialog;
        create.OpenCommand.Execute(null);
        create.Name = _disk;
        // A weak password shows the strength meter and hints, and submitting it ends in an error
        // toast instead of a recovery key.
        create.MasterPassword = create.ConfirmPassword = "abcdefghij";
        Assert.True(create.ShowStrength && create.PasswordHints.Length > 0);
        await create.SubmitCommand.ExecuteAsync(null);
        Assert.Equal(ToastType.Error, _vm.ToastType);

        create.MasterPassword = create.ConfirmPassword = Password;
        await create.SubmitCommand.ExecuteAsync(null);
        Assert.Matches("^[1-9A-HJ-NP-Za-km-z]{40,}$", create.RecoveryKey);
        // Confirming before the checkbox is set keeps the dialog open.
        create.ConfirmRecoveryKeyCommand.Execute(null);
        Assert.True(create.IsVisible);
        create.RecoveryKeyConfirmed = true;
        create.ConfirmRecoveryKeyCommand.Execute(null);
        await DisksReloadedAsync();

        Assert.False(create.IsVisible);
        Assert.Equal("zero_knowledge", Card(_disk).CurrentEncryptionMode);
        Assert.True(Mounted(_disk));
        Assert.True(await env.WasOpenedAsync("/Volumes/" + _disk));
    }

    [Fact]
    public async Task MountAndUnmount_ManagedAndZeroKnowledge_RefusingAWrongPassword()
    {
        await StartAsync(env.Plain);
        // One managed disk created straight through the disk service and one zero-knowledge disk
        // made through the dialog, so the loop covers both unlock paths.
        await _services.DiskOps.CreateDiskAsync(_disk + "m", Password);
        await MainWindowAsync();
        await CreateAsync(_disk + "z");
        await DisksReloadedAsync();

        foreach (var name in new[] { _disk + "m", _disk + "z" })
        {
            // Both disks are mounted after creation, so each is unmounted first.
            await _vm.UnmountDiskRequested.ExecuteAsync(Card(name));
            Assert.False(Mounted(name));
            await PasswordDialogAsync(_vm.MountDiskRequested.Execute, name, "Wrong-Passw0rd!");
            Assert.Contains("Invalid disk password", _vm.PasswordDialog.ErrorMessage);
            // After the refusal the dialog stays open, and resubmitting with the right password
            // mounts the disk.
            _vm.PasswordDialog.Password = Password;
            await _vm.PasswordDialog.SubmitCommand.ExecuteAsync(null);
            Assert.True(Mounted(name));
        }
    }

    [Fact]
    public async Task ChangePasswordRotateAndRecover_KeepTheDiskOpenable()
    {
        await StartAsync(env.Plain);
        await MainWindowAsync();
        var firstKey = await CreateAsync(_disk);
        await DisksReloadedAsync();
        await _vm.UnmountDiskRequested.ExecuteAsync(Card(_disk));

        var change = _vm.ChangePasswordDialog;
        _vm.ChangePasswordRequested.Execute(Card(_disk));
        (change.CurrentPassword, change.NewPassword, change.ConfirmPassword) = (Password, NewPassword, NewPassword);
        await change.SubmitCommand.ExecuteAsync(null);
        Assert.False(change.IsVisible, change.ErrorMessage);
        await DisksReloadedAsync();

        // Rotation is authorised with the new password and must produce a different recovery key.
        await PasswordDialogAsync(_vm.RotateRecoveryKeyRequested.Execute, _disk, NewPassword);
        var rotatedKey = _vm.NewRecoveryKey;
        Assert.NotEqual(firstKey, rotatedKey);
        _vm.DismissRecoveryKeyCommand.Execute(null);

        _vm.RecoverWithRecoveryKeyRequested.Execute(Card(_disk));
        (_vm.RecoverDialog.RecoveryKey, _vm.RecoverDialog.NewPassword, _vm.RecoverDialog.ConfirmPassword) = (firstKey, Password, Password);
        await _vm.RecoverDialog.SubmitCommand.ExecuteAsync(null);
        Assert.True(_vm.RecoverDialog.IsVisible && _vm.RecoverDialog.ErrorMessage.Length > 0);
        _vm.RecoverDialog.RecoveryKey = rotatedKey;
        await _vm.RecoverDialog.SubmitCommand.ExecuteAsync(null);
        Assert.False(_vm.RecoverDialog.IsVisible, _vm.RecoverDialog.ErrorMessage);
        Assert.NotEqual(rotatedKey, _vm.NewRecoveryKey);
        await DisksReloadedAsync();

        await PasswordDialogAsync(_vm.MountDiskRequested.Execute, _disk, Password);
        Assert.True(Mounted(_disk));
    }

    [Fact]
    public async Task Upgrade_TurnsAManagedDiskZeroKnowledgeAndShowsItsRecoveryKey()
    {
        await StartAsync(env.Plain);
        // The managed disk is created and locked before the window opens, so its card starts
        // locked.
        var id = (await _services.DiskOps.CreateDiskAsync(_disk, Password)).DiskId!;
        await _services.DiskOps.LockDiskAsync(id);
        await MainWindowAsync();

        await PasswordDialogAsync(_vm.UpgradeEncryptionRequested.Execute, _disk, Password);
        Assert.True(_vm.ShowNewRecoveryKey);
        await DisksReloadedAsync();
        Assert.Equal("zero_knowledge", Card(_disk).CurrentEncryptionMode);
        Assert.True(Mounted(_disk));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Delete_ThroughTheEmailedOrTwoFactorStep_RemovesTheCard(bool twoFactor)
    {
        var server = twoFactor ? env.TwoFactor : env.Plain;
        await StartAsync(server);
        await MainWindowAsync();
        await CreateAsync(_disk);
        await DisksReloadedAsync();

        var delete = _vm.DeleteDialog;
        _vm.DeleteDiskRequested.Execute(Card(_disk));
        // Opening the delete dialog is asynchronous, so it is awaited before fields are set.
        await delete.OpenCommand.ExecutionTask!;
        delete.AccountPassword = "account-pass";
        // The first submit checks the account password and moves to the TOTP or email step; the
        // second submit confirms the deletion.
        await delete.SubmitCommand.ExecuteAsync(null);
        if (twoFactor)
        {
            Assert.True(delete.ShowTotpStep);
            delete.TotpCode = env.Totp();
        }
        else
        {
            Assert.True(delete.ShowEmailConfirmStep, delete.ErrorMessage);
            delete.ConfirmationCode = await server.WaitForLineAsync(new Regex($"deleting '{_disk}': (\\d{{6}})"));
        }
        await delete.SubmitCommand.ExecuteAsync(null);
        await DisksReloadedAsync();
        Assert.DoesNotContain(_vm.Disks, d => d.DisplayName == _disk);
        Assert.False(Directory.Exists("/Volumes/" + _disk));
    }

    [Fact]
    public async Task SignOut_LocksTheDisks_AndARevokedSessionExpires()
    {
        await StartAsync(env.Plain);
        await MainWindowAsync();
        await CreateAsync(_disk);
        var signedOut = false;
        _vm.SignOutRequested += () => signedOut = true;
        await _vm.SignOutCommand.ExecuteAsync(null);
        Assert.True(signedOut);
        Assert.False(Directory.Exists("/Volumes/" + _disk));

        // Signing in again on the same program, then revoking the new token, makes the next disk
        // load raise SessionExpired.
        await env.SignInAsync(_program, _account);
        await MainWindowAsync();
        var expired = false;
        _vm.SessionExpired += () => expired = true;
        await env.AdminAsync(env.Plain, "/admin/tokens/revoke?token=" + _services.Session.BearerToken);
        await _vm.LoadDisksCommand.ExecuteAsync(null);
        Assert.True(expired);
    }

    [Fact]
    public async Task AVolumeRemovedOutsideTheApp_ShowsAsUnmounted()
    {
        await StartAsync(env.Plain);
        await MainWindowAsync();
        await CreateAsync(_disk);
        await DisksReloadedAsync();
        // The volume is detached by the system's hdiutil outside the app. The watcher is then
        // polled up to 100 times at 50 ms, about 5 seconds, until the session has no mounts.
        System.Diagnostics.Process.Start("hdiutil", ["detach", "/Volumes/" + _disk])!.WaitForExit();
        for (var i = 0; i < 100 && _services.Session.MountCount > 0; i++) await Task.Delay(50);
        Assert.Equal(0, _services.Session.MountCount);
    }
}
