using System.Text.Json.Serialization;

namespace VallaDor.Desktop.Core.Models;

/// <summary>
/// Device authorization reply (RFC 8628, section 3.2), in the RFC's snake_case names.
/// </summary>
public sealed record DeviceCodeResponse(
    [property: JsonPropertyName("device_code")] string DeviceCode,
    [property: JsonPropertyName("user_code")] string UserCode,
    [property: JsonPropertyName("verification_uri")] string VerificationUri,
    [property: JsonPropertyName("verification_uri_complete")] string? VerificationUriComplete,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("interval")] int Interval);

/// <summary>
/// Token poll reply (RFC 8628, section 3.5): the token on success, otherwise an error such as
/// authorization_pending, slow_down, expired_token or access_denied.
/// </summary>
public sealed record DeviceTokenResponse(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("token_type")] string? TokenType,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("error_description")] string? ErrorDescription);
