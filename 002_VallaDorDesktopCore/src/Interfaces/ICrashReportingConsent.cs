namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>The user's answer to whether crash reports may be sent.</summary>
public interface ICrashReportingConsent
{
    bool HasResponded { get; }
    bool IsEnabled { get; }
    Task SetEnabledAsync(bool enabled, CancellationToken ct = default);
}
