/*
 * Describes one queued command by id and type, keeping its payload as unparsed JSON that may be
 * null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

public sealed record PendingCommand(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("commandType")] string CommandType,
    [property: JsonPropertyName("payload")] JsonElement? Payload
);
