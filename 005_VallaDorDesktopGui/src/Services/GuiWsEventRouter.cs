using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.WebSocket;

namespace VallaDor.Desktop.Gui.Services;

/// <summary>
/// GUI-specific WebSocket event router. Extends <see cref="WsEventRouterBase"/>
/// and overrides only the events that need UI-specific handling.
/// </summary>
internal sealed class GuiWsEventRouter : WsEventRouterBase
{
    private readonly Func<WsEventMessage, Task> _handleEmergencyLock;
    private readonly Func<WsEventMessage, Task> _handleAdminDiskLocked;
    private readonly Action _refreshDisks;
    private readonly Action _onConnected;

    /// <summary>
    /// Initializes a new GUI event router.
    /// </summary>
    /// <param name="handleEmergencyLock">Called when an emergency lock is received (async).</param>
    /// <param name="handleAdminDiskLocked">Called when admin disk is locked (async).</param>
    /// <param name="refreshDisks">Called when a disk event requires a disk refresh.</param>
    /// <param name="onConnected">Called after WebSocket connects.</param>
    /// <param name="logger">Logger instance from the GUI logging factory.</param>
    public GuiWsEventRouter(
        Func<WsEventMessage, Task> handleEmergencyLock,
        Func<WsEventMessage, Task> handleAdminDiskLocked,
        Action refreshDisks,
        Action onConnected,
        ILogger logger)
        : base(logger)
    {
        _handleEmergencyLock = handleEmergencyLock;
        _handleAdminDiskLocked = handleAdminDiskLocked;
        _refreshDisks = refreshDisks;
        _onConnected = onConnected;
    }

    protected override void OnEmergencyLock(WsEventMessage evt)
    {
        // The override returns void, so the async handler is started without awaiting;
        // FireAndForget with the logger and this label keeps a failed lock from going unobserved.
        _handleEmergencyLock(evt).FireAndForget(Logger, "GUI EmergencyLock");
    }

    protected override void OnAdminDiskLocked(WsEventMessage evt)
    {
        // Same pattern as the emergency lock: the admin lock handler runs detached from the
        // router's dispatch, and any failure is routed to the logger under this label.
        _handleAdminDiskLocked(evt).FireAndForget(Logger, "GUI AdminDiskLocked");
    }

    /// <summary>
    /// Unlock, password, subscription and device-unblock events all share one synchronous refresh;
    /// the delegate must not block, since it runs on the router's dispatch path.
    /// </summary>
    protected override void OnDiskUnlocked(WsEventMessage evt) => _refreshDisks();

    protected override void OnPasswordChanged(WsEventMessage evt) => _refreshDisks();

    protected override void OnSubscriptionStatusChanged(WsEventMessage evt) => _refreshDisks();

    protected override void OnDeviceUnblocked(WsEventMessage evt) => _refreshDisks();

    protected override void OnConnected(WsEventMessage evt)
    {
        // The base handling runs before the GUI callback, so whatever the base class does on
        // connect is already done when the callback runs.
        base.OnConnected(evt);
        _onConnected();
    }
}
