/*
 * Gives callers a single connection object that forwards connect, disconnect, acknowledgement
 * sends and event subscriptions to the WebSocket client, and heartbeat start/stop to the heartbeat
 * service. Connecting does not start the heartbeat, so callers start and stop it separately.
 * Disposal stops the heartbeat before disposing the client.
 */
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Infrastructure.WebSocket;

/// <summary>Facade combining <see cref="IWebSocketClient"/> and <see cref="IHeartbeatService"/>.</summary>
public sealed class ConnectionManager : IConnectionManager, IAsyncDisposable
{
    private readonly IWebSocketClient _ws;
    private readonly IHeartbeatService _heartbeat;

    public ConnectionManager(IWebSocketClient ws, IHeartbeatService heartbeat)
    {
        _ws = ws;
        _heartbeat = heartbeat;
    }

    public bool IsConnected => _ws.IsConnected;

    /// <summary>
    /// Handlers are added to and removed from the client's own events, so this class keeps no
    /// subscriber list of its own.
    /// </summary>
    public event Action<WsPongMessage>? OnPong
    {
        add => _ws.OnPong += value;
        remove => _ws.OnPong -= value;
    }

    public event Action<WsEventMessage>? OnEvent
    {
        add => _ws.OnEvent += value;
        remove => _ws.OnEvent -= value;
    }

    public event Action<int, string?>? OnDisconnected
    {
        add => _ws.OnDisconnected += value;
        remove => _ws.OnDisconnected -= value;
    }

    public Task ConnectAsync(string token, CancellationToken ct = default) =>
        _ws.ConnectAsync(token, ct);

    public Task DisconnectAsync(CancellationToken ct = default) =>
        _ws.DisconnectAsync(ct);

    public void StartHeartbeat() => _heartbeat.Start();

    public void StopHeartbeat() => _heartbeat.Stop();

    public Task SendAckAsync(WsAckMessage ack, CancellationToken ct = default) =>
        _ws.SendAckAsync(ack, ct);

    public async ValueTask DisposeAsync()
    {
        // Stopping first cancels the ping loop so no later tick sends through the client while it
        // is being disposed. The cast throws if the client does not implement IAsyncDisposable.
        _heartbeat.Stop();
        await ((IAsyncDisposable)_ws).DisposeAsync().ConfigureAwait(false);
    }
}
