/*
 * Reacts to server WebSocket events in console mode by changing AppSession state, locking volumes
 * through VolumeContext, printing Spectre.Console messages and sending acknowledgements back over
 * the connection. Each override returns void, so lock work is started as a fire-and-forget task
 * whose failure is only logged under the given label. Events not overridden here fall to
 * WsEventRouterBase.
 */
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;
using VallaDor.Desktop.Core.WebSocket;
using Spectre.Console;

namespace VallaDor.Desktop;

/// <summary>
/// CLI-specific WebSocket event router. Shared events are handled by base;
/// CLI overrides only interactive events that need Spectre.Console or inline actions.
/// </summary>
internal sealed class CliWsEventRouter : WsEventRouterBase
{
    /// <summary>
    /// Used both for lock operations that need the connection and for sending acknowledgements.
    /// </summary>
    private readonly IConnectionManager _connection;
    private readonly Core.Extensions.VolumeContext _volumeCtx;
    private readonly AppSession _session;

    public CliWsEventRouter(
        IConnectionManager connection,
        Core.Extensions.VolumeContext volumeCtx,
        AppSession session,
        ILogger logger) : base(logger)
    {
        _connection = connection;
        _volumeCtx = volumeCtx;
        _session = session;
    }

    /// <summary>
    /// Returns at once; the lock runs in the background, and if it throws, the state change and
    /// console message in ExecuteEmergencyLockAsync never happen.
    /// </summary>
    protected override void OnEmergencyLock(WsEventMessage evt)
    {
        Logger.LogWarning("Emergency lock / device blocked received!");
        ExecuteEmergencyLockAsync(evt).FireAndForget(Logger, "Emergency lock");
    }

    protected override void OnAdminDiskLocked(WsEventMessage evt)
    {
        Logger.LogWarning("Admin disk lock received");
        ExecuteAdminDiskLockAsync(evt).FireAndForget(Logger, "Admin disk lock");
    }

    /// <summary>
    /// Both the user unlock event and the admin unlock event move the session back to DeviceRegistered.
    /// The acknowledgement is sent without being awaited.
    /// </summary>
    protected override void OnDiskUnlocked(WsEventMessage evt)
    {
        // The state changes before the message is printed and the acknowledgement is started.
        _session.TransitionTo(AppState.DeviceRegistered);

        if (evt.Event == "admin_disk_unlocked")
        {
            Logger.LogInformation("Admin disk unlock received");
            AnsiConsole.MarkupLine("[green]Admin unlocked a disk. You may now mount it.[/]");
        }
        else
        {
            Logger.LogInformation("Disk unlocked event received");
            AnsiConsole.MarkupLine("[green]Disk unlocked. You may now unlock your disk.[/]");
        }

        evt.SendAckIfPresentAsync(_connection, "unlock_ack", Logger).FireAndForget(Logger, "Send unlock_ack");
    }

    /// <summary>
    /// Only prints a message; no state change or acknowledgement.
    /// </summary>
    protected override void OnPasswordChanged(WsEventMessage evt)
    {
        AnsiConsole.MarkupLine("[yellow]Disk password was changed. Please re-enter your password.[/]");
    }

    protected override void OnSubscriptionStatusChanged(WsEventMessage evt)
    {
        AnsiConsole.MarkupLine("[yellow]Subscription status changed.[/]");
    }

    /// <summary>
    /// Changes state without any console output.
    /// </summary>
    protected override void OnDeviceUnblocked(WsEventMessage evt)
    {
        Logger.LogInformation("Device unblocked by administrator");
        _session.TransitionTo(AppState.DeviceRegistered);
    }

    // ── Async workers ─────────────────────────────────────────

    private async Task ExecuteEmergencyLockAsync(WsEventMessage evt)
    {
        // With ConfigureAwait(false), the state change and console write may run on a thread-pool
        // thread.
        await _volumeCtx.EmergencyLockAsync(_connection, evt).ConfigureAwait(false);
        _session.TransitionTo(AppState.Locked);
        AnsiConsole.MarkupLine("[red bold]EMERGENCY LOCK: All disks have been locked.[/]");
    }

    private async Task ExecuteAdminDiskLockAsync(WsEventMessage evt)
    {
        // With no disk id, no lock is attempted and only the generic message is shown, yet an
        // acknowledgement is still sent.
        var diskId = evt.GetDiskId();
        if (diskId is not null)
        {
            var locked = await _volumeCtx.LockDiskAndClearAsync(diskId).ConfigureAwait(false);
            // A false result from the lock also falls back to the generic message.
            AnsiConsole.MarkupLine(locked
                ? $"[red bold]Admin locked disk {diskId}. Volume has been unmounted.[/]"
                : "[red bold]Admin locked a disk.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[red bold]Admin locked a disk.[/]");
        }

        // Awaited after the lock attempt, so lock_ack follows the unmount; if the lock throws, no
        // acknowledgement is sent.
        await evt.SendAckIfPresentAsync(_connection, "lock_ack", Logger).ConfigureAwait(false);
    }
}
