/*
 * Points Velopack's UpdateManager at an update feed chosen by operating system and architecture,
 * downloads any available update, and keeps it in _pendingUpdate until ApplyAndRestart hands it
 * back to Velopack. CheckAndDownloadAsync must succeed before ApplyAndRestart does anything, and
 * every failure during checking turns into a false result.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using Velopack;

namespace VallaDor.Desktop;

/// <summary>
/// Update service backed by Velopack. Checks a per-platform update feed
/// and downloads updates in the background.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    private readonly UpdateManager _manager;
    private readonly ILogger<VelopackUpdateService> _logger;
    private UpdateInfo? _pendingUpdate;

    public VelopackUpdateService(string updateBaseUrl, ILogger<VelopackUpdateService> logger)
    {
        _logger = logger;
        // Trailing slashes are trimmed first, so "base/" on Windows x64 gives "base/windows-x64".
        var sourceUrl = updateBaseUrl.TrimEnd('/') + "/" + GetPlatformChannel();
        _logger.LogDebug("Update URL: {Url}", sourceUrl);
        _manager = new UpdateManager(sourceUrl);
    }

    private static string GetPlatformChannel()
    {
        if (OperatingSystem.IsMacOS()) return "macos";
        // Any Windows architecture other than Arm64 uses the x64 channel, and every OS that is
        // neither macOS nor Windows uses the linux channel.
        if (OperatingSystem.IsWindows())
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "windows-arm64" : "windows-x64";
        return "linux";
    }

    public bool IsUpdateReady => _pendingUpdate is not null;
    public string? PendingVersion => _pendingUpdate?.TargetFullRelease?.Version?.ToString();

    public async Task<bool> CheckAndDownloadAsync()
    {
        try
        {
            // Returns false without contacting the feed.
            if (!_manager.IsInstalled)
            {
                _logger.LogDebug("App is not installed via Velopack — skipping update check");
                return false;
            }

            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
            {
                _logger.LogDebug("No updates available");
                return false;
            }

            _logger.LogInformation("Update available: {Version}", update.TargetFullRelease.Version);
            await _manager.DownloadUpdatesAsync(update);
            // Set only after the download completes, so IsUpdateReady reports true only for a
            // downloaded update; a failure leaves any earlier pending update untouched.
            _pendingUpdate = update;
            _logger.LogInformation("Update downloaded: {Version}", update.TargetFullRelease.Version);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
            return false;
        }
    }

    public void ApplyAndRestart()
    {
        // Does nothing when no update has been downloaded.
        if (_pendingUpdate is null) return;
        _manager.ApplyUpdatesAndRestart(_pendingUpdate);
    }
}
