using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.WebSocket;

/// <summary>
/// Base class for WebSocket event routing. Handles dispatch logic with virtual methods
/// that UI platforms override for platform-specific error handling and UI updates.
/// </summary>
public abstract class WsEventRouterBase
{
    protected WsEventRouterBase(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Routes a WebSocket event to the appropriate handler method.
    /// </summary>
    public void Route(WsEventMessage evt)
    {
        // Event names match exactly and case-sensitively; an unknown name falls through every case
        // and is ignored without logging.
        switch (evt.Event)
        {
            // Both server events take the same lock path, so handlers cannot tell them apart
            // except by evt.Event.
            case "emergency_lock":
            case "device_blocked":
                OnEmergencyLock(evt);
                break;

            case "admin_disk_locked":
                OnAdminDiskLocked(evt);
                break;

            // A plain unlock and an admin unlock share one handler; inspect evt.Event when they
            // must differ.
            case "unlock":
            case "admin_disk_unlocked":
                OnDiskUnlocked(evt);
                break;

            case "password_changed":
                OnPasswordChanged(evt);
                break;

            case "subscription_status":
                OnSubscriptionStatusChanged(evt);
                break;

            case "device_unblocked":
                OnDeviceUnblocked(evt);
                break;

            case "connected":
                OnConnected(evt);
                break;
        }
    }

    /// <summary>Called when emergency_lock or device_blocked event is received.</summary>
    protected abstract void OnEmergencyLock(WsEventMessage evt);

    /// <summary>Called when admin_disk_locked event is received.</summary>
    protected abstract void OnAdminDiskLocked(WsEventMessage evt);

    /// <summary>Called when unlock or admin_disk_unlocked event is received.</summary>
    protected abstract void OnDiskUnlocked(WsEventMessage evt);

    /// <summary>Called when password_changed event is received.</summary>
    protected abstract void OnPasswordChanged(WsEventMessage evt);

    /// <summary>Called when subscription_status event is received.</summary>
    protected abstract void OnSubscriptionStatusChanged(WsEventMessage evt);

    /// <summary>Called when device_unblocked event is received.</summary>
    protected abstract void OnDeviceUnblocked(WsEventMessage evt);

    /// <summary>Called when connected event is received. Default implementation logs debug message.</summary>
    protected virtual void OnConnected(WsEventMessage evt)
    {
        // Overrides may skip calling this base method.
        Logger.LogDebug("Server confirmed connection");
    }
}
