namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>Checks for, downloads and applies application updates.</summary>
public interface IUpdateService
{
    bool IsUpdateReady { get; }
    string? PendingVersion { get; }
    Task<bool> CheckAndDownloadAsync();
    void ApplyAndRestart();
}
