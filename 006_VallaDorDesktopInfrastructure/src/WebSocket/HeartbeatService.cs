/*
 * Sends ping messages at a fixed interval, each listing the mounted disk IDs and each disk's size
 * on storage. Start cancels any running loop under the lock, creates a new timer and token, and
 * launches RunAsync without awaiting it. Each loop receives its own timer and token as arguments,
 * so a restart leaves the old loop to end on its cancelled token or disposed timer. Ticks while
 * disconnected are skipped, and a failed size query or failed send is logged without stopping the
 * loop.
 */
using System.Threading;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Extensions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Infrastructure.WebSocket;

/// <summary>Sends <see cref="WsPingMessage"/> at the configured interval using <see cref="PeriodicTimer"/>. Thread-safe.</summary>
public sealed class HeartbeatService : IHeartbeatService, IDisposable
{
    private readonly IWebSocketClient _ws;
    private readonly AppSession _session;
    private readonly ILogger<HeartbeatService> _logger;
    private readonly TimeSpan _interval;

    private PeriodicTimer? _timer;
    private CancellationTokenSource? _cts;
    private readonly Lock _lock = new();

    public HeartbeatService(IWebSocketClient ws, AppSession session, ILogger<HeartbeatService> logger, TimeSpan interval)
    {
        _ws = ws;
        _session = session;
        _logger = logger;
        _interval = interval;
    }

    public void Start()
    {
        using (_lock.EnterScope())
        {
            // Stop takes the same lock while Start already holds it, which works because Lock
            // allows the owning thread to enter again.
            Stop();
            _cts = new CancellationTokenSource();
            _timer = new PeriodicTimer(_interval);
            RunAsync(_timer, _cts.Token).FireAndForget(_logger, "Heartbeat loop");
            _logger.LogInformation("Heartbeat started (interval: {Interval}s)", _interval.TotalSeconds);
        }
    }

    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _cts?.Cancel();
            _timer?.Dispose();
            _timer = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void Dispose() => Stop();

    private async Task RunAsync(PeriodicTimer timer, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A false result means the timer was disposed. A cancelled token throws instead,
                // and the catch below ends the loop in that case too.
                if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                    break;
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (!_ws.IsConnected)
            {
                _logger.LogDebug("Heartbeat skipped — WebSocket not connected");
                continue;
            }

            try
            {
                // The mounts are read once here, and that result is used for both the ID list and
                // the size map.
                var mounts = _session.Mounts;
                var diskSizes = new Dictionary<string, long>();
                foreach (var (diskId, mount) in mounts)
                {
                    try
                    {
                        // If the query throws, the disk is left out of DiskSizes but still appears
                        // in DiskIds.
                        diskSizes[diskId] = GetPhysicalSize(mount.VhdPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to query disk size for {DiskId}", diskId);
                    }
                }

                var msg = new WsPingMessage
                {
                    DiskIds = mounts.Keys.ToList().AsReadOnly(),
                    DiskSizes = diskSizes,
                };
                await _ws.SendPingAsync(msg, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A cancellation thrown during the send is also caught here, and the while
                // condition then ends the loop.
                _logger.LogWarning(ex, "Heartbeat ping failed");
            }
        }
    }

    /// <summary>
    /// For a directory, sizes of all files in every subfolder are added up: files of 100 and 250
    /// bytes give 350. A plain file gives its length, and a missing path gives 0.
    /// </summary>
    private static long GetPhysicalSize(string vhdPath)
    {
        if (System.IO.Directory.Exists(vhdPath))
        {
            long total = 0;
            foreach (var file in System.IO.Directory.EnumerateFiles(vhdPath, "*", System.IO.SearchOption.AllDirectories))
                total += new System.IO.FileInfo(file).Length;
            return total;
        }
        var info = new System.IO.FileInfo(vhdPath);
        return info.Exists ? info.Length : 0;
    }
}
