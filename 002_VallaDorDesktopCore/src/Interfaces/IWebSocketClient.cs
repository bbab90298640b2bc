using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// The server's WebSocket: pings out; pongs, events and disconnects in.
/// </summary>
public interface IWebSocketClient
{
    bool IsConnected { get; }
    event Action<WsPongMessage>? OnPong;
    event Action<WsEventMessage>? OnEvent;
    event Action<int, string?>? OnDisconnected;
    Task ConnectAsync(string token, CancellationToken ct = default);
    Task SendPingAsync(WsPingMessage ping, CancellationToken ct = default);
    Task SendAckAsync(WsAckMessage ack, CancellationToken ct = default);
    Task DisconnectAsync(CancellationToken ct = default);
}
