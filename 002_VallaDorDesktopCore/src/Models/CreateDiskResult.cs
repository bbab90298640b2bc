/*
 * Immutable record of a created disk's id, name and creation time, carried inside
 * CreateDiskResponse.
 */
namespace VallaDor.Desktop.Core.Models;

public sealed record CreateDiskResult(
    string Id,
    string Name,
    DateTimeOffset CreatedAt);
