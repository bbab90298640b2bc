/*
 * Connects console-mode handling to IConnectionManager's pong, event and disconnect callbacks, and
 * passes connect, heartbeat, disconnect and lock-all calls straight through. SetupHandlers must
 * run before callbacks are handled; it captures the application token used for reconnects and
 * stores the delegates so Dispose can remove exactly those. Disconnects trigger reconnection with
 * backoff, except close code 4401, which raises AuthExpired instead.
 */
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop;

public sealed class WebSocketHandler : IDisposable
{
    private readonly IConnectionManager _connection;
    private readonly Core.Extensions.VolumeContext _volumeCtx;
    private readonly AppSession _session;
    private readonly ILogger<WebSocketHandler> _logger;
    private readonly int _reconnectMaxSeconds;
    /// <summary>
    /// Default until SetupHandlers runs; reconnect attempts use it so that cancelling the
    /// application stops them.
    /// </summary>
    private CancellationToken _appCt;

    // Handlers are stored so Dispose can unsubscribe them.
    private Action<WsPongMessage>? _onPong;
    private Action<WsEventMessage>? _onEvent;
    private Action<int, string>? _onDisconnected;

    public WebSocketHandler(
        IConnectionManager _connection,
        Core.Extensions.VolumeContext _volumeCtx,
        AppSession _session,
        ILogger<WebSocketHandler> _logger,
        int _reconnectMaxSeconds = 30)
    {
        this._connection = _connection;
        this._volumeCtx = _volumeCtx;
        this._session = _session;
        this._logger = _logger;
        this._reconnectMaxSeconds = _reconnectMaxSeconds;
    }

    public bool IsConnected => _connection.IsConnected;

    public event Action? AuthExpired;

    public void SetupHandlers(CancellationToken appCt)
    {
        _appCt = appCt;

        _onPong = HandlePong;
        // Each call creates a new CliWsEventRouter sharing this handler's connection, volume
        // context and session.
        _onEvent = new CliWsEventRouter(_connection, _volumeCtx, _session, _logger).Route;
        _onDisconnected = HandleDisconnected;

        _connection.OnPong += _onPong;
        _connection.OnEvent += _onEvent;
        _connection.OnDisconnected += _onDisconnected;
    }

    public Task ConnectAsync(string token, CancellationToken ct) => _connection.ConnectSafeAsync(token, _logger, ct);
    public void StopHeartbeat() => _connection.StopHeartbeat();
    public Task DisconnectAsync() => _connection.DisconnectAsync();
    public Task LockAllMountsAsync() => _volumeCtx.LockAllAndClearAsync();

    /// <summary>
    /// Defense-in-depth: if the server reports via pong that a locked disk is still mounted,
    /// force an emergency lock. This catches the window between admin lock and WS delivery.
    /// </summary>
    private void HandlePong(WsPongMessage pong)
    {
        // Computed from the pong together with the session; an empty result means nothing is done.
        var lockedStillMounted = pong.GetLockedMountedDiskIds(_session);
        if (lockedStillMounted.Count == 0) return;

        _logger.LogWarning(
            "Pong detected {Count} locked disk(s) still mounted — forcing lock",
            lockedStillMounted.Count);
        // The null event means the emergency lock runs without a triggering message; it is
        // fire-and-forget, so failures are only logged.
        _volumeCtx.EmergencyLockAsync(_connection, null)
            .FireAndForget(_logger, "Pong fallback lock");
    }

    private void HandleDisconnected(int code, string reason)
    {
        // No reconnect is attempted for 4401; if nothing subscribes to AuthExpired, nothing else
        // happens.
        if (code == 4401)
        {
            _logger.LogWarning("WebSocket closed: unauthorized (4401)");
            AuthExpired?.Invoke();
            return;
        }
        _logger.LogWarning("WebSocket disconnected: {Code} {Reason}. Will reconnect.", code, reason);
        _connection.ReconnectWithBackoffAsync(_session, _logger, _reconnectMaxSeconds, _appCt)
            .FireAndForget(_logger, "WebSocket reconnect");
    }

    public void Dispose()
    {
        // The null checks make Dispose harmless when SetupHandlers was never called.
        if (_onPong is not null) _connection.OnPong -= _onPong;
        if (_onEvent is not null) _connection.OnEvent -= _onEvent;
        if (_onDisconnected is not null) _connection.OnDisconnected -= _onDisconnected;
    }
}
