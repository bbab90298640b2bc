/*
 * Checks how a program signed in to the plain stub server reacts to events that the server pushes
 * over its WebSocket connection. InitializeAsync gives each test a fresh keychain, a new account,
 * two created disks and a connected WebSocketHandler. Each test triggers an event through the
 * server's admin endpoints, then checks the ScriptedConsole text, the AppSession and /Volumes.
 * DisposeAsync disposes the handler, locks whatever is still mounted, then disposes the service
 * provider.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// Server events reaching a connected program through its WebSocketHandler, as the CLI joins it.
/// </summary>
[Collection("Program")]
public sealed class ServerEventTests(StubEnvironment env) : IAsyncLifetime
{
    /// <summary>
    /// Its constructor installs it as AnsiConsole.Console, so text written through AnsiConsole
    /// lands in it for WaitForAsync.
    /// </summary>
    private readonly ScriptedConsole _console = new();
    private readonly string _account = "user-" + Guid.NewGuid().ToString("N");
    private readonly string _disk = "E" + Guid.NewGuid().ToString("N")[..8];
    private ServiceProvider _program = null!;
    private WebSocketHandler _handler = null!;
    private AppSession _session = null!;
    /// <summary>
    /// Ids of the disks named with suffixes a and b; the tests expect both to be mounted after
    /// creation.
    /// </summary>
    private string _first = "", _second = "";

    public async Task InitializeAsync()
    {
        StubEnvironment.NewKeychain();
        _program = env.CreateProgram(env.Plain);
        await env.SignInAsync(_program, _account);
        _session = _program.GetRequiredService<AppSession>();
        var ops = _program.GetRequiredService<IDiskOperationService>();
        _first = (await ops.CreateDiskAsync(_disk + "a", "Str0ng!Passw0rd#1")).DiskId!;
        _second = (await ops.CreateDiskAsync(_disk + "b", "Str0ng!Passw0rd#1")).DiskId!;
        _handler = _program.GetRequiredService<WebSocketHandler>();
        _handler.SetupHandlers(CancellationToken.None);
        await _handler.ConnectAsync(_session.BearerToken!, CancellationToken.None);
        // Every test starts from a live connection.
        Assert.True(_handler.IsConnected);
    }

    public async Task DisposeAsync()
    {
        _handler.Dispose();
        await _handler.LockAllMountsAsync();
        await _program.DisposeAsync();
    }

    /// <summary>
    /// 200 polls of 50 ms, about 10 s, then one final check.
    /// </summary>
    private async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task AdminDiskLock_UnmountsItAndAcknowledges_ThenUnlockIsShown()
    {
        await env.AdminAsync(env.Plain, $"/admin/disks/{_first}/lock");
        await _console.WaitForAsync($"Admin locked disk {_first}. Volume has been unmounted.");
        // Only the first disk's mount is dropped; the second stays mounted.
        Assert.False(_session.HasMountByDiskId(_first));
        Assert.True(_session.HasMountByDiskId(_second));
        Assert.False(Directory.Exists($"/Volumes/{_disk}a"));
        // The server logs the client's lock_ack, which shows the acknowledgement was sent back.
        await env.Plain.WaitForLineAsync(new Regex(@"\[ws\] (lock_ack) received"));

        await env.AdminAsync(env.Plain, $"/admin/disks/{_first}/unlock");
        await _console.WaitForAsync("Admin unlocked a disk. You may now mount it.");
    }

    [Fact]
    public async Task EmergencyLock_UnmountsEverythingAndLocksTheDevice_UntilUnlocked()
    {
        await env.AdminAsync(env.Plain, $"/admin/devices/{_session.DeviceId}/lock");
        await _console.WaitForAsync("EMERGENCY LOCK: All disks have been locked.");
        // Compares mount count and state in one tuple: no mounts left and the session Locked.
        Assert.Equal((0, AppState.Locked), (_session.MountCount, _session.State));
        Assert.False(Directory.Exists($"/Volumes/{_disk}b"));

        await env.AdminAsync(env.Plain, $"/admin/devices/{_session.DeviceId}/unlock");
        await _console.WaitForAsync("Disk unlocked. You may now unlock your disk.");
        // Unlocking the device returns the session to DeviceRegistered.
        Assert.Equal(AppState.DeviceRegistered, _session.State);
    }

    [Fact]
    public async Task PasswordAndSubscriptionChanges_AreShown()
    {
        // The account query string aims the event at this test's account.
        await env.AdminAsync(env.Plain, $"/admin/events/password_changed?account={_account}");
        await _console.WaitForAsync("Disk password was changed. Please re-enter your password.");
        await env.AdminAsync(env.Plain, $"/admin/events/subscription_status?account={_account}");
        await _console.WaitForAsync("Subscription status changed.");
    }

    [Fact]
    public async Task PongReportingALockedDiskStillMounted_LocksEverything()
    {
        // The lock lands while the connection is down, so only the heartbeat's pong can report it.
        await env.AdminAsync(env.Plain, "/admin/connections/drop");
        await env.AdminAsync(env.Plain, $"/admin/disks/{_first}/lock");
        // Both disks end up unmounted, not just the locked one.
        await Until(() => _session.MountCount == 0);
        Assert.False(Directory.Exists($"/Volumes/{_disk}a") || Directory.Exists($"/Volumes/{_disk}b"));
    }

    [Fact]
    public async Task DroppedConnection_Reconnects()
    {
        await env.AdminAsync(env.Plain, "/admin/connections/drop");
        await Until(() => !_handler.IsConnected);
        // Reconnection must happen within the roughly 10 s that Until allows; the program is built
        // with WsReconnectMaxSeconds of 2.
        await Until(() => _handler.IsConnected);
        var dropped = await (await env.AdminAsync(env.Plain, "/admin/connections/drop")).Content.ReadFromJsonAsync<JsonObject>();
        // The second drop returns a JSON count, and at least one dropped connection shows that the
        // reconnected socket is live on the server.
        Assert.True((int)dropped!["dropped"]! >= 1);
    }
}
