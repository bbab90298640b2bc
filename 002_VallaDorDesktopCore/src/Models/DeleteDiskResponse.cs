/*
 * Deserializes a disk-deletion reply; any Step other than "email_sent" or "deleted" leaves both
 * flags false.
 */
using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

public sealed record DeleteDiskResponse(
    [property: JsonPropertyName("step")] string Step,
    [property: JsonPropertyName("message")] string? Message = null
)
{
    public bool IsEmailSent => Step == "email_sent";

    public bool IsDeleted => Step == "deleted";
}
