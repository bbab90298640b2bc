/*
 * Drives the GUI's App end to end on a headless Avalonia platform. The first test signs in through
 * a throwaway program so that a saved session exists, then starts the App once on its own UI
 * thread. Every later test reuses the static lifetime, service provider and thread that the first
 * test leaves behind, so the tests must run in declaration order, which DeclarationOrder enforces.
 * UI objects are touched only through the Ui helpers, which marshal onto the dispatcher.
 * Asynchronous effects are awaited by polling with UntilAsync.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Gui;
using VallaDor.Desktop.Gui.ViewModels;
using VallaDor.Desktop.Gui.Views;
using VallaDor.Desktop.Tests.Program;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestCaseOrderer("VallaDor.Desktop.GuiAppTests.DeclarationOrder", "VallaDor.Desktop.GuiAppTests")]

namespace VallaDor.Desktop.GuiAppTests;

/// <summary>The App runs once for the whole process, so its jobs run in the order written.</summary>
public sealed class DeclarationOrder : ITestCaseOrderer
{
    /// <summary>
    /// Sorts by each test method's metadata token. C# emits method definitions in declaration
    /// order, so the first fact, which starts the App, runs before the rest.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
}

/// <summary>
/// The GUI's App-level jobs: the program's App with its windows, tray commands, server events and
/// activation, on a headless platform, against the stand-ins.
/// </summary>
[Collection("Program")]
public sealed class AppJobTests(StubEnvironment env)
{
    /// <summary>
    /// The password for every disk these tests create.
    /// </summary>
    private const string Password = "Str0ng!Passw0rd#1";
    /// <summary>
    /// Account and Disk are unique per process run, so they don't collide with accounts or volumes
    /// left by earlier runs. Tests append a letter per disk, and the volume appears at /Volumes/
    /// plus that name, for example Disk plus "c".
    /// </summary>
    private static readonly string Account = "user-" + Guid.NewGuid().ToString("N");
    private static readonly string Disk = "A" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// These are assigned by the first test and read by all later ones, so they stay null until
    /// that test has run.
    /// </summary>
    private static ClassicDesktopStyleApplicationLifetime _desktop = null!;
    private static ServiceProvider _program = null!;
    private static Thread _uiThread = null!;

    /// <summary>
    /// Runs the delegate on the Avalonia UI thread and returns its result; windows and view models
    /// are read only through here.
    /// </summary>
    private static Task<T> Ui<T>(Func<T> action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
    /// <summary>
    /// This overload awaits the asynchronous work that the delegate starts on the UI thread.
    /// </summary>
    private static Task Ui(Func<Task> action) => Dispatcher.UIThread.InvokeAsync(action);
    private static AppSession Session => _program.GetRequiredService<AppSession>();

    /// <summary>
    /// Evaluates probe on the UI thread every 50 ms, up to 300 times (about 15 seconds). Returns
    /// the first non-null result, or throws TimeoutException if none appears.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 300; i++)
        {
            if (await Ui(probe) is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>
    /// Adapts a boolean condition to the reference-typed poll: true becomes a non-null string and
    /// false becomes null.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition) =>
        await UntilAsync(() => condition() ? "" : null);

    /// <summary>
    /// Returns the view model of a visible MainWindow. Hidden windows are skipped, so a closed main
    /// window keeps this waiting until it is shown again.
    /// </summary>
    private static Task<MainViewModel> MainAsync() =>
        UntilAsync(() => _desktop.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsVisible)?.DataContext as MainViewModel);

    private static Task<DeviceFlowViewModel> SignInWindowAsync() =>
        UntilAsync(() => _desktop.Windows.OfType<DeviceFlowWindow>().FirstOrDefault(w => w.IsVisible)?.DataContext as DeviceFlowViewModel);

    /// <summary>
    /// Counts the opened links before starting, so the environment can approve the code of the link
    /// this flow opens. The command is started first but awaited only after approval, because it
    /// completes only once the code is approved for Account.
    /// </summary>
    private async Task SignInThroughTheWindowAsync()
    {
        var flow = await SignInWindowAsync();
        var seen = env.OpenedLinks().Length;
        var started = Ui(() => flow.StartFlowCommand.ExecuteAsync(null));
        await env.ApproveNextCodeAsync(seen, Account);
        await started;
    }

    private static async Task<string> MountedDiskAsync(MainViewModel vm, string name)
    {
        // Creates the disk through the program's service, which leaves it mounted. Reloading the
        // list then makes the new card appear in vm.
        var id = (await _program.GetRequiredService<IDiskOperationService>().CreateDiskAsync(name, Password)).DiskId!;
        await Ui(() => vm.LoadDisksCommand.ExecuteAsync(null));
        return id;
    }

    [Fact]
    public async Task StartWithASavedSession_OpensTheMainWindowDirectly()
    {
        // Starts from a fresh keychain. A first program signs in and is disposed, leaving a saved
        // session for the program the App will use.
        StubEnvironment.NewKeychain();
        await using (var previousRun = env.CreateProgram(env.Plain))
            await env.SignInAsync(previousRun, Account);
        _program = env.CreateProgram(env.Plain);
        // GuiApp.Services is a non-public static property, so it is set by reflection before the
        // App is built.
        typeof(GuiApp).GetProperty("Services", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, _program);
        var ready = new TaskCompletionSource();
        _uiThread = new Thread(() =>
        {
            // OnExplicitShutdown keeps the lifetime alive when windows close, which SecondStart
            // relies on after closing the main window.
            _desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The App is built on this thread, so it becomes the UI thread. ready is signalled
            // before MainLoop blocks, letting the test continue. The thread is a background
            // thread, so it won't hold the process open.
            AppBuilder.Configure<Gui.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true }).SetupWithLifetime(_desktop);
            ready.SetResult();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true };
        _uiThread.Start();
        await ready.Task;

        var vm = await MainAsync();
        // With a saved session, the App reaches DeviceRegistered and shows the main window without
        // any sign-in window.
        Assert.Equal(AppState.DeviceRegistered, Session.State);
        Assert.Empty(await Ui(() => _desktop.Windows.OfType<DeviceFlowWindow>().ToList()));
        Assert.False(await Ui(() => vm.IsUpdateReady));
    }

    [Fact]
    public async Task ServerEvents_LockUnmountAndRefreshTheCards()
    {
        var vm = await MainAsync();
        // Waits for the websocket first, so the admin events below have a live connection to
        // arrive on.
        await UntilAsync(() => vm.IsWebSocketConnected);
        var locked = await MountedDiskAsync(vm, Disk + "a");
        await MountedDiskAsync(vm, Disk + "b");

        // An admin lock of one disk must mark its card encrypted and drop it from LockedDiskIds,
        // while the other disk stays mounted, leaving MountCount at 1.
        await env.AdminAsync(env.Plain, $"/admin/disks/{locked}/lock");
        await UntilAsync(() => vm.Disks.Any(d => d.Id == locked && d.IsEncrypted) && !vm.LockedDiskIds.Contains(locked));
        Assert.Equal(1, Session.MountCount);

        // A device lock unmounts everything. Unlocking the device and then the disk must bring the
        // card back to not encrypted.
        await env.AdminAsync(env.Plain, $"/admin/devices/{Session.DeviceId}/lock");
        await UntilAsync(() => Session.MountCount == 0 && vm.LockedDiskIds.Count == 0);
        await env.AdminAsync(env.Plain, $"/admin/devices/{Session.DeviceId}/unlock");
        await env.AdminAsync(env.Plain, $"/admin/disks/{locked}/unlock");
        await UntilAsync(() => vm.Disks.Any(d => d.Id == locked && !d.IsEncrypted));

        // The rename goes straight through the API, so the card shows the new name only after the
        // password_changed event makes the App refresh.
        await _program.GetRequiredService<IApiClient>().RenameDiskAsync(locked, Disk + "renamed");
        await env.AdminAsync(env.Plain, $"/admin/events/password_changed?account={Account}");
        await UntilAsync(() => vm.Disks.Any(d => d.DisplayName == Disk + "renamed"));
    }

    [Fact]
    public async Task AVolumeRemovedOutsideTheApp_ShowsAsUnmounted()
    {
        var vm = await MainAsync();
        var id = await MountedDiskAsync(vm, Disk + "c");
        Assert.Contains(id, await Ui(() => vm.LockedDiskIds));
        // Detaches the volume with the platform's hdiutil, outside the App; the App has to notice
        // and drop the id from LockedDiskIds.
        Process.Start("hdiutil", ["detach", "/Volumes/" + Disk + "c"])!.WaitForExit();
        await UntilAsync(() => !vm.LockedDiskIds.Contains(id));

        // The card's Mount button and its managed disk's Upgrade banner reach the window's commands.
        await UntilAsync(() => _desktop.Windows.OfType<MainWindow>().First().GetVisualDescendants().OfType<Button>()
            .Select(b => b.Command).ToList() is var bound && bound.Contains(vm.MountDiskRequested) && bound.Contains(vm.UpgradeEncryptionRequested));
    }

    [Fact]
    public async Task SecondStart_BringsTheRunningWindowForward()
    {
        // Closing the main window makes it invisible. A second launch of the program must exit
        // with code 0 and make the running App show that same window again.
        var window = await UntilAsync(() => _desktop.Windows.OfType<MainWindow>().FirstOrDefault());
        await Ui(() => { window.Close(); return Task.CompletedTask; });
        Assert.False(await Ui(() => window.IsVisible));

        var second = Process.Start(StubEnvironment.ProgramPath)!;
        await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, second.ExitCode);
        await UntilAsync(() => window.IsVisible);
    }

    /// <summary>The sign-in window then signs in again and opens the main window.</summary>
    [Fact]
    public async Task RevokedSession_ReturnsToSignInWithSessionExpired()
    {
        var vm = await MainAsync();
        // Revoking the token on the server makes the next disk load fail as an expired session,
        // which returns the user to the sign-in window with this message.
        await env.AdminAsync(env.Plain, "/admin/tokens/revoke?token=" + Session.BearerToken);
        await Ui(() => vm.LoadDisksCommand.ExecuteAsync(null));
        var flow = await SignInWindowAsync();
        Assert.Equal("Session expired. Please sign in again.", await Ui(() => flow.ErrorMessage));

        await SignInThroughTheWindowAsync();
        await MainAsync();
    }

    [Fact]
    public async Task TrayAndAppMenu_ShowAboutLockAllAndQuit()
    {
        var app = (Gui.App)Application.Current!;
        var vm = await MainAsync();

        await Ui(() => { app.AboutCommand.Execute(null); return Task.CompletedTask; });
        var about = await UntilAsync(() => _desktop.Windows.OfType<AboutWindow>().FirstOrDefault()?.DataContext as AboutViewModel);
        Assert.StartsWith("Version ", about.Version);
        // Toggling crash reporting must persist preferences.json under the app data directory.
        await Ui(() => { about.IsCrashReportingEnabled = !about.IsCrashReportingEnabled; return Task.CompletedTask; });
        await UntilAsync(() => File.Exists(Path.Combine(Infrastructure.Storage.AppDataPaths.BaseDir, "preferences.json")));

        await MountedDiskAsync(vm, Disk + "d");
        await Ui(() => { app.LockAllCommand.Execute(null); return Task.CompletedTask; });
        await UntilAsync(() => Session.MountCount == 0 && vm.LockedDiskIds.Count == 0);

        await MountedDiskAsync(vm, Disk + "e");
        await Ui(() => { app.QuitCommand.Execute(null); return Task.CompletedTask; });
        // Quit must unmount before exiting. The check passes if the UI thread ends within 30
        // seconds or MountCount is already zero, and the volume directory must be gone either way.
        Assert.True(_uiThread.Join(TimeSpan.FromSeconds(30)) || Session.MountCount == 0);
        Assert.False(Directory.Exists("/Volumes/" + Disk + "e"));
    }
}
