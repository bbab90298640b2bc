/*
 * Launches a second copy of the running executable as a watchdog child, passing it this process's
 * ID and the mount points, and remembers the child's PID. Each Spawn call first kills the child
 * remembered from the previous call, so only one child PID is tracked at a time. An empty mount
 * list leaves no watchdog running.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Infrastructure.Storage;

public sealed class WatchdogService : IWatchdogService
{
    private readonly ILogger<WatchdogService> _logger;
    /// <summary>
    /// PID of the last started child, or null when there is none; it is cleared before the kill
    /// attempt, so a failed kill is never retried.
    /// </summary>
    private int? _currentWatchdogPid;

    public WatchdogService(ILogger<WatchdogService> logger) => _logger = logger;

    public void Spawn(IReadOnlyCollection<string> mountPoints)
    {
        KillCurrent();

        if (mountPoints.Count == 0) return;

        var parentPid = Environment.ProcessId;
        // Example: mounts A and B are passed as the single argument "A|B".
        var mounts = string.Join("|", mountPoints);

        // Build the command: re-invoke THIS process (self-spawn) with --watchdog flag.
        // This avoids shipping a separate executable while still running independently.
        var exe = Environment.ProcessPath
                  ?? Process.GetCurrentProcess().MainModule?.FileName;

        if (exe is null)
        {
            return;
        }

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };

        psi.ArgumentList.Add("--watchdog");
        psi.ArgumentList.Add("--parent-pid");
        psi.ArgumentList.Add(parentPid.ToString());
        psi.ArgumentList.Add("--mounts");
        psi.ArgumentList.Add(mounts);

        try
        {
            var proc = Process.Start(psi);
            // Only the PID is kept; disposing the Process handle releases it without stopping the
            // child.
            _currentWatchdogPid = proc?.Id;
            proc?.Dispose();
            _logger.LogInformation(
                "[Watchdog] Spawned watchdog PID {WatchdogPid} for parent PID {ParentPid}",
                _currentWatchdogPid, parentPid);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Watchdog] Failed to spawn watchdog");
        }
    }

    private void KillCurrent()
    {
        if (_currentWatchdogPid is { } pid)
        {
            _currentWatchdogPid = null;
            try
            {
                // GetProcessById throws ArgumentException when no process with that PID is
                // running, and that case is treated as already exited.
                var proc = Process.GetProcessById(pid);
                proc.Kill();
                proc.Dispose();
                _logger.LogDebug("[Watchdog] Killed previous watchdog PID {Pid}", pid);
            }
            catch (ArgumentException) { /* already exited */ }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Watchdog] Failed to kill previous watchdog PID {Pid}", pid);
            }
        }
    }
}
