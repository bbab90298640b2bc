using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Gui.Services;

/// <summary>
/// Notices a mounted volume that went away outside the app (ejected, or its image removed) and
/// drops it from the session, so its card shows it unmounted.
/// </summary>
public sealed class MountWatcherService : IDisposable
{
    private readonly AppSession _session;
    private readonly IDiskDiscoveryService _discovery;
    private readonly ILogger<MountWatcherService> _logger;
    private CancellationTokenSource? _cts;

    public MountWatcherService(AppSession session, IDiskDiscoveryService discovery, ILogger<MountWatcherService> logger)
    {
        _session = session;
        _discovery = discovery;
        _logger = logger;
    }

    /// <summary>Raised with the disk id of each mount dropped from the session.</summary>
    public event Action<string>? MountLost;

    public void Start(TimeSpan interval)
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = RunAsync(interval, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Drops every mount whose volume or image is gone; returns the dropped disk ids.</summary>
    public IReadOnlyList<string> CheckOnce()
    {
        var lost = new List<string>();
        foreach (var (diskId, mount) in _session.Mounts)
        {
            var volume = mount.Volume.Length == 1 ? mount.Volume + ":\\" : mount.Volume;
            if (Directory.Exists(volume) && _discovery.FindSlots(diskId).Contains(mount.VhdPath)) continue;
            if (_session.TryRemoveMount(diskId) is null) continue;
            _logger.LogWarning("Mounted volume {Volume} of disk {DiskId} disappeared", mount.Volume, diskId);
            lost.Add(diskId);
            MountLost?.Invoke(diskId);
        }
        return lost;
    }

    private async Task RunAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                CheckOnce();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose() => Stop();
}
