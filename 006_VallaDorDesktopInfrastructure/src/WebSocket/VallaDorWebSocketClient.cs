/*
 * Keeps one authenticated WebSocket connection to the server's /ws endpoint. It sends ping and ack
 * messages as camelCase JSON and turns incoming text messages into pong, event and disconnect
 * callbacks. ConnectAsync is serialized by a semaphore and replaces any earlier socket and receive
 * loop. _wsLock guards only the socket reference: the send path, IsConnected and the loop read it
 * under the lock and then use it outside. Callbacks run on the loop's thread-pool thread.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Constants;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Infrastructure.WebSocket;

public sealed class VallaDorWebSocketClient : IWebSocketClient, IAsyncDisposable
{
    private readonly string _wsBaseUrl;
    private readonly ILogger<VallaDorWebSocketClient> _logger;
    /// <summary>
    /// Only one caller at a time may connect, so overlapping reconnects cannot start two receive
    /// loops.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private readonly object _wsLock = new();
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoopTask;
    private bool _disposed;

    /// <summary>
    /// The limit is 1,048,576 bytes, checked after each read, so up to one 4096-byte buffer past it
    /// may be held before the message is dropped.
    /// </summary>
    private const int MaxMessageSize = 1 * 1024 * 1024; // 1 MB

    public event Action<WsPongMessage>? OnPong;
    public event Action<WsEventMessage>? OnEvent;
    public event Action<int, string?>? OnDisconnected;

    public bool IsConnected
    {
        get { lock (_wsLock) return _ws?.State == WebSocketState.Open; }
    }

    public VallaDorWebSocketClient(string wsBaseUrl, ILogger<VallaDorWebSocketClient> logger)
    {
        _wsBaseUrl = wsBaseUrl;
        _logger = logger;
    }

    public async Task ConnectAsync(string token, CancellationToken ct = default)
    {
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Cancel any existing receive loop before reconnecting
            if (_receiveCts is not null)
            {
                await _receiveCts.CancelAsync().ConfigureAwait(false);
                if (_receiveLoopTask is not null)
                {
                    try { await _receiveLoopTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { _logger.LogDebug(ex, "Previous receive loop ended with error"); }
                }
                _receiveCts.Dispose();
                _receiveCts = null;
            }

            lock (_wsLock)
            {
                _ws?.Dispose();
                _ws = new ClientWebSocket();
                _ws.Options.SetRequestHeader("Authorization", $"Bearer {token}");
            }

            var uri = new Uri($"{_wsBaseUrl}/ws");
            ClientWebSocket ws;
            // The socket is read back under the lock and connected outside it, since a lock cannot
            // be held across an await.
            lock (_wsLock) { ws = _ws!; }
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);

            _logger.LogInformation("WebSocket connected");
            // The source is linked to the caller's token, so cancelling that token later also
            // stops the receive loop.
            _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var loopCt = _receiveCts.Token;

            // If connecting throws, no loop starts and the new, unconnected socket stays as _ws.
            _receiveLoopTask = Task.Run(() => ReceiveLoopAsync(loopCt), loopCt);
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task SendPingAsync(WsPingMessage ping, CancellationToken ct = default)
    {
        await SendJsonAsync(ping, ct).ConfigureAwait(false);
    }

    public async Task SendAckAsync(WsAckMessage ack, CancellationToken ct = default)
    {
        await SendJsonAsync(ack, ct).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        ClientWebSocket? ws;
        lock (_wsLock) { ws = _ws; }

        // The close handshake is attempted only on an open socket, and any error during it is
        // logged at debug level.
        if (ws?.State == WebSocketState.Open)
        {
            try
            {
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error during WebSocket close");
            }
        }

        // The token source is cancelled but not disposed here; DisposeAsync or the next
        // ConnectAsync disposes it.
        if (_receiveCts is not null)
        {
            await _receiveCts.CancelAsync().ConfigureAwait(false);
            if (_receiveLoopTask is not null)
            {
                try { await _receiveLoopTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _logger.LogDebug(ex, "Receive loop ended with error during disconnect"); }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        await DisconnectAsync().ConfigureAwait(false);
        lock (_wsLock)
        {
            _ws?.Dispose();
            _ws = null;
        }
        _receiveCts?.Dispose();
        _receiveCts = null;
        _connectLock.Dispose();
    }

    #region Private

    private async Task SendJsonAsync<T>(T message, CancellationToken ct)
    {
        ClientWebSocket? ws;
        lock (_wsLock) { ws = _ws; }

        // A message sent while not connected is dropped with a debug log, not queued or reported.
        if (ws is null || ws.State != WebSocketState.Open)
        {
            _logger.LogDebug("Message dropped: WebSocket not connected");
            return;
        }

        var json = JsonSerializer.Serialize(message, JsonDefaults.CamelCase);
        var bytes = Encoding.UTF8.GetBytes(json);
        await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct)
            .ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[4096];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                ClientWebSocket? ws;
                lock (_wsLock) { ws = _ws; }

                if (ws is null || ws.State != WebSocketState.Open)
                    break;

                // A message may arrive in several frames, each appended here until EndOfMessage; a
                // 10,000-byte message takes reads of 4096, 4096 and 1808 bytes.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;

                bool oversized = false;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame without a status gives code 0 and an empty reason, and the
                        // loop then ends.
                        int code = (int?)ws.CloseStatus ?? 0;
                        string reason = ws.CloseStatusDescription ?? "";
                        _logger.LogInformation("WebSocket closed: {Status} {Reason}", code, reason);
                        OnDisconnected?.Invoke(code, reason);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);

                    if (ms.Length > MaxMessageSize)
                    {
                        _logger.LogWarning("WebSocket message exceeded {MaxSize} bytes, dropping", MaxMessageSize);
                        oversized = true;
                        break;
                    }
                } while (!result.EndOfMessage);

                // Drops the data read so far and starts reading the next message.
                if (oversized) continue;

                // Binary messages are read in full and then ignored.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy, and the Length bound excludes the stream's unused
                    // capacity.
                    var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    HandleMessage(text);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation
        }
        catch (WebSocketException ex)
        {
            _logger.LogWarning(ex, "WebSocket receive error");
            // A transport error reports code 0 with the exception message and ends the loop.
            OnDisconnected?.Invoke(0, ex.Message);
        }
    }

    internal void HandleMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Check if it's a pong
            if (root.TryGetProperty("type", out var typeProp) &&
                typeProp.GetString() == "pong")
            {
                var pong = JsonSerializer.Deserialize<WsPongMessage>(json, JsonDefaults.CamelCase);
                if (pong is not null) OnPong?.Invoke(pong);
                return;
            }

            // Check if it's an event
            if (root.TryGetProperty("event", out _))
            {
                var evt = JsonSerializer.Deserialize<WsEventMessage>(json, JsonDefaults.CamelCase);
                if (evt is not null) OnEvent?.Invoke(evt);
                return;
            }

            _logger.LogDebug("Unhandled WS message: {Json}", json);
        }
        catch (Exception ex)
        {
            // A malformed message or a failing handler is logged, so the receive loop goes on.
            _logger.LogWarning(ex, "Failed to handle WS message");
        }
    }

    #endregion
}
