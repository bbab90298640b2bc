using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.Extensions;

/// <summary>
/// The lock paths shared by the CLI, the GUI and the server's lock events.
/// </summary>
public sealed class VolumeContext
{
    private readonly IDiskOperationService _diskOps;
    private readonly ILogger<VolumeContext> _logger;

    public VolumeContext(IDiskOperationService diskOps, ILogger<VolumeContext> logger)
    {
        _diskOps = diskOps;
        _logger = logger;
    }

    /// <summary>
    /// Locks every mounted disk, then acknowledges the event when it asked for it.
    /// </summary>
    public async Task EmergencyLockAsync(IConnectionManager connection, WsEventMessage? evt)
    {
        _logger.LogWarning("Emergency lock: locking all disks");
        await LockAllAndClearAsync().ConfigureAwait(false);
        if (evt is not null)
            await evt.SendAckIfPresentAsync(connection, "lock_ack", _logger).ConfigureAwait(false);
    }

    /// <summary>Locks one disk; false when it was not mounted or could not be locked.</summary>
    public Task<bool> LockDiskAndClearAsync(string diskId, CancellationToken ct = default) =>
        _diskOps.LockDiskBestEffortAsync(diskId, ct);

    /// <summary>Locks every mounted disk and clears the records of those it locked.</summary>
    public Task LockAllAndClearAsync(CancellationToken ct = default) => _diskOps.LockAllAsync(ct);
}
