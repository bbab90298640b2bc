/*
 * Waits for the desktop process to exit, then force-detaches each listed mount and deletes the
 * mount state files. The parent is polled every two seconds, and cancelling the token also ends
 * the wait, after which the same unmount and cleanup steps run. On macOS and Linux each mount is
 * detached with hdiutil. On Windows the drive is locked with manage-bde, and then its backing disk
 * image is dismounted by path. Each mount has its own try block, so one failure does not stop the
 * rest.
 */
using VallaDor.Desktop.Infrastructure.Common;
using Serilog;

namespace VallaDor.Desktop.Infrastructure.Storage;

/// <summary>
/// Crash watchdog: monitors parent PID and force-unmounts session-managed mounts
/// when the desktop app dies unexpectedly (SIGKILL, force kill).
/// </summary>
public static class WatchdogRunner
{
    public static async Task RunAsync(int parentPid, string[] mountPoints, CancellationToken ct = default)
    {
        Log.Information("[Watchdog] Started. Watching parent PID {Pid}, monitoring {Count} mount(s)", parentPid, mountPoints.Length);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The returned process is unused; only the ArgumentException thrown for an id with
                // no running process matters here.
                System.Diagnostics.Process.GetProcessById(parentPid);
            }
            catch (ArgumentException)
            {
                Log.Warning("[Watchdog] Parent PID {Pid} is dead. Unmounting all disks.", parentPid);
                break;
            }

            try
            {
                await Task.Delay(2000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        foreach (var mount in mountPoints)
        {
            try
            {
                if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
                {
                    await ProcessRunner.RunAsync("hdiutil", ["detach", mount, "-force"], ct: ct);
                    Log.Information("[Watchdog] Unmounted {Mount}", mount);
                }
                else if (OperatingSystem.IsWindows())
                {
                    // Inputs such as "E", "E:" or "E:\" reduce to the single letter "E"; anything
                    // else is skipped before it reaches a command line.
                    var driveLetter = mount.TrimEnd(':', '\\');
                    if (driveLetter.Length != 1 || !char.IsAsciiLetter(driveLetter[0]))
                    {
                        Log.Warning("[Watchdog] Invalid drive letter for {Mount}, skipping", mount);
                        continue;
                    }

                    // Prints "disknumber|location" when the letter maps to a partition and nothing
                    // otherwise; this query runs before the lock below.
                    var (_, diskInfoOut) = await ProcessRunner.RunAsync("powershell",
                        ["-NoProfile", "-NonInteractive", "-Command",
                         $"$dn = (Get-Partition -DriveLetter {driveLetter} -ErrorAction SilentlyContinue).DiskNumber; " +
                         "if ($null -ne $dn) { $loc = (Get-Disk -Number $dn -ErrorAction SilentlyContinue).Location; Write-Output \"$dn|$loc\" }"],
                        ct: ct).ConfigureAwait(false);

                    await ProcessRunner.RunAsync("manage-bde",
                        ["-lock", $"{driveLetter}:", "-ForceDismount"], ct: ct);

                    // The split limit of 2 keeps a location that contains '|' whole; empty output
                    // gives one part and takes the warning branch.
                    var parts = diskInfoOut.Trim().Split('|', 2);
                    if (parts.Length == 2 &&
                        !string.IsNullOrEmpty(parts[1]))
                    {
                        // Escaped because the location is placed inside a single-quoted PowerShell
                        // string.
                        var imagePath = ProcessRunner.EscapePowerShellLiteral(parts[1]);
                        var (code, output) = await ProcessRunner.RunAsync("powershell",
                            ["-NoProfile", "-NonInteractive", "-Command",
                             $"Dismount-DiskImage -ImagePath '{imagePath}' -ErrorAction Stop"],
                            ct: ct);
                        if (code != 0)
                            Log.Warning("[Watchdog] Dismount-DiskImage failed for {Mount}: {Output}", mount, output);
                    }
                    else
                    {
                        Log.Warning("[Watchdog] Could not resolve disk info for {Mount}, VHD may remain attached",
                            mount);
                    }

                    Log.Information("[Watchdog] Locked and detached {Mount}", mount);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Watchdog] Failed to unmount {Mount}", mount);
            }
        }

        // Clean up mount state files.
        foreach (var stateFile in new[] { AppDataPaths.ActiveMountsFile, AppDataPaths.GetFilePath("state.dat") })
        {
            try
            {
                if (File.Exists(stateFile))
                    File.Delete(stateFile);
            }
            catch (IOException)
            {
                // best-effort
            }
        }

        Log.Information("[Watchdog] Cleanup complete. Exiting.");
        // Flushes buffered log entries before the watchdog returns.
        await Log.CloseAndFlushAsync();
    }
}
