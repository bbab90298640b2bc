/*
 * Wraps the WebSocket and its heartbeat. Callers connect with a bearer token and then
 * StartHeartbeat, as ConnectSafeAsync does, and StopHeartbeat before DisconnectAsync, as the CLI
 * does.
 */
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// The WebSocket connection together with its heartbeat.
/// </summary>
public interface IConnectionManager : IAsyncDisposable
{
    bool IsConnected { get; }
    event Action<WsPongMessage>? OnPong;
    event Action<WsEventMessage>? OnEvent;
    event Action<int, string?>? OnDisconnected;
    Task ConnectAsync(string token, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
    void StartHeartbeat();
    void StopHeartbeat();
    Task SendAckAsync(WsAckMessage ack, CancellationToken ct = default);
}
