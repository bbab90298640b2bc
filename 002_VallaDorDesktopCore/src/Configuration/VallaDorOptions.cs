using System.ComponentModel.DataAnnotations;

namespace VallaDor.Desktop.Core.Configuration;

/// <summary>
/// The "VallaDor" configuration section.
/// </summary>
public sealed class VallaDorOptions
{
    [Required, Url]
    public string ApiBaseUrl { get; set; } = "";

    [Required]
    public string WsBaseUrl { get; set; } = "";

    [Required, Url]
    public string UpdateBaseUrl { get; set; } = "";

    [Range(1, 3600)]
    public int HeartbeatIntervalSeconds { get; set; } = 30;

    [Range(1, 3600)]
    public int WsReconnectMaxSeconds { get; set; } = 30;

    [Required]
    public string OaepPadding { get; set; } = "SHA256";

    [Range(2048, 16384)]
    public int RsaKeySize { get; set; } = 4096;
}

/// <summary>
/// The "VallaDor:Retry" configuration section: total send attempts and the delay between them.
/// </summary>
public sealed class VallaDorRetryOptions
{
    public int MaxRetries { get; set; } = 3;
    public int RetryDelaySeconds { get; set; } = 2;
}
