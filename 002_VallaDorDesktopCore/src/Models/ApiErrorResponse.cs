namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Standard error envelope returned by the server for all non-success HTTP responses.
/// </summary>
public sealed record ApiErrorResponse(
    ApiErrorDetail Error,
    string? RequestId,
    string Code,
    string Message);

/// <summary>
/// Detailed error information within an <see cref="ApiErrorResponse"/>.
/// </summary>
public sealed record ApiErrorDetail(
    string Code,
    string Message);
