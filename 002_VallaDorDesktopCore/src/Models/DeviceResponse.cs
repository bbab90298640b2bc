/*
 * Immutable record of a registered device's id, name and registration time.
 */
namespace VallaDor.Desktop.Core.Models;

public sealed record DeviceResponse(
    string Id,
    string DeviceName,
    DateTimeOffset RegisteredAt);
