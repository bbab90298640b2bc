using System.Net;
using System.Text.Json;
using VallaDor.Desktop.Core.Constants;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Infrastructure.Api;

/// <summary>
/// Decides which failures are worth another attempt and reads the server's error envelope.
/// </summary>
public static class ApiErrorHandler
{
    /// <summary>Timeouts, rate limiting and server-side errors are retried; client errors are not.</summary>
    public static bool ShouldRetry(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)statusCode >= 500;

    /// <summary>The error envelope, or null when the body is not one.</summary>
    public static ApiErrorResponse? ParseError(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return null;
        try
        {
            return JsonSerializer.Deserialize<ApiErrorResponse>(content, JsonDefaults.CamelCase);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
