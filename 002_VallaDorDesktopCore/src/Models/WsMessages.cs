using System.Text.Json;

namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// A server event. Data carries the event's fields (diskId for disk events); CommandId, when
/// present, asks for an acknowledgement.
/// </summary>
public sealed record WsEventMessage(
    string Event,
    JsonElement? Data = null,
    string? CommandId = null);

/// <summary>
/// The server's answer to a ping: which of the pinged disks are locked on the server.
/// </summary>
public sealed record WsPongMessage(
    string Type,
    IReadOnlyList<string>? LockedDiskIds = null);

/// <summary>
/// Heartbeat: the mounted disks and the size of each image.
/// </summary>
public sealed class WsPingMessage
{
    public string Type { get; init; } = "ping";
    public IReadOnlyList<string> DiskIds { get; init; } = [];
    public IReadOnlyDictionary<string, long> DiskSizes { get; init; } = new Dictionary<string, long>();
}

/// <summary>
/// Acknowledges a server command, e.g. "lock_ack" once a locked disk is unmounted.
/// </summary>
public sealed record WsAckMessage(
    string Type,
    string CommandId);
