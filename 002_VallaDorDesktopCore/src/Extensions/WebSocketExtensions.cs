using System.Text.Json;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Core.Extensions;

public static class WebSocketExtensions
{
    /// <summary>The event's data.diskId, or null when it has none.</summary>
    public static string? GetDiskId(this WsEventMessage evt) =>
        evt.Data is { ValueKind: JsonValueKind.Object } data
        && data.TryGetProperty("diskId", out var id) && id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;

    /// <summary>Sends an acknowledgement of the given type when the event carries a command id.</summary>
    public static async Task SendAckIfPresentAsync(this WsEventMessage evt, IConnectionManager connection, string ackType, ILogger logger)
    {
        if (string.IsNullOrEmpty(evt.CommandId)) return;
        await connection.SendAckAsync(new WsAckMessage(ackType, evt.CommandId)).ConfigureAwait(false);
        logger.LogInformation("Sent {AckType} for command {CommandId}", ackType, evt.CommandId);
    }

    /// <summary>The disks the pong reports as locked that this session still has mounted.</summary>
    public static IReadOnlyList<string> GetLockedMountedDiskIds(this WsPongMessage pong, AppSession session) =>
        (pong.LockedDiskIds ?? []).Where(session.HasMountByDiskId).ToList();

    /// <summary>Connects and starts the heartbeat; a failure is logged, not thrown.</summary>
    public static async Task ConnectSafeAsync(this IConnectionManager connection, string token, ILogger logger, CancellationToken ct)
    {
        try
        {
            await connection.ConnectAsync(token, ct).ConfigureAwait(false);
            connection.StartHeartbeat();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "WebSocket connection failed");
        }
    }

    /// <summary>
    /// Reconnects with the session's token, waiting 1, 2, 4… seconds (at most maxSeconds) between
    /// tries, until connected, signed out or cancelled.
    /// </summary>
    public static async Task ReconnectWithBackoffAsync(this IConnectionManager connection, AppSession session, ILogger logger, int maxSeconds, CancellationToken ct)
    {
        var delay = 1;
        while (!ct.IsCancellationRequested && !connection.IsConnected)
        {
            await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false);
            var token = session.BearerToken;
            if (token is null) return;
            await connection.ConnectSafeAsync(token, logger, ct).ConfigureAwait(false);
            if (connection.IsConnected)
            {
                logger.LogInformation("WebSocket reconnected");
                return;
            }
            delay = Math.Min(delay * 2, Math.Max(1, maxSeconds));
        }
    }
}
