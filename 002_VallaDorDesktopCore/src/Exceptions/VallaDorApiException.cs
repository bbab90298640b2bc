using System.Net;

namespace VallaDor.Desktop.Core.Exceptions;

/// <summary>
/// A failed API call: the HTTP status, the server's error code and the request id it reported.
/// </summary>
public sealed class VallaDorApiException : Exception
{
    public VallaDorApiException(HttpStatusCode statusCode, string errorCode, string message, string? requestId = null)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        RequestId = requestId;
    }

    public HttpStatusCode StatusCode { get; }
    public string ErrorCode { get; }
    public string? RequestId { get; }

    /// <summary>The bearer token was refused, so the user has to sign in again.</summary>
    public bool IsAuthExpired => StatusCode == HttpStatusCode.Unauthorized;
}
