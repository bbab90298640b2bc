using System.Collections.Frozen;
using System.Text.Json;
using VallaDor.Desktop.Core.Models;

namespace VallaDor.Desktop.Core.State;

/// <summary>
/// Manages all mutable application state with a thread-safe state machine.
/// Tracks auth token, device ID, mounted disks, and state transitions.
/// </summary>
public sealed class AppSession : IDisposable
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, MountEntry> _mounts = new(StringComparer.Ordinal);

    /// <summary>
    /// Nothing leads back to Uninitialized, so it is left only once, to SignedOut. A state without
    /// an entry rejects every change.
    /// </summary>
    private static readonly Dictionary<AppState, HashSet<AppState>> ValidTransitions = new()
    {
        [AppState.Uninitialized] = [AppState.SignedOut],
        [AppState.SignedOut] = [AppState.Authenticated],
        [AppState.Authenticated] = [AppState.DeviceRegistered, AppState.SignedOut],
        [AppState.DeviceRegistered] = [AppState.DiskMounted, AppState.SignedOut, AppState.Locked],
        [AppState.DiskMounted] = [AppState.DeviceRegistered, AppState.Locked, AppState.SignedOut],
        [AppState.Locked] = [AppState.DeviceRegistered, AppState.SignedOut],
    };

    private AppState _state;
    private string? _bearerToken;
    private string? _deviceId;

    /// <summary>The device's identity.</summary>
    public DeviceIdentity Identity { get; } = new();

    /// <summary>Current application state (thread-safe read).</summary>
    public AppState State { get { lock (_lock) { return _state; } } }

    /// <summary>Current bearer token (thread-safe read).</summary>
    public string? BearerToken { get { lock (_lock) { return _bearerToken; } } set { lock (_lock) { _bearerToken = value; } } }

    /// <summary>Current device ID (thread-safe read).</summary>
    public string? DeviceId { get { lock (_lock) { return _deviceId; } } set { lock (_lock) { _deviceId = value; } } }

    /// <summary>
    /// Returns a snapshot of the currently mounted disks.
    /// </summary>
    public IReadOnlyDictionary<string, MountEntry> Mounts
    {
        // Returns a copy made under the lock, so callers can iterate it without locking; later
        // adds and removals do not show up in it.
        get { lock (_lock) { return new Dictionary<string, MountEntry>(_mounts, StringComparer.Ordinal); } }
    }

    /// <summary>Count of currently mounted disks (thread-safe read).</summary>
    public int MountCount { get { lock (_lock) { return _mounts.Count; } } }

    /// <summary>
    /// Adds a mounted disk to the session.
    /// </summary>
    public void AddMount(string diskId, string vhdPath, string volume, string diskName = "")
    {
        lock (_lock)
        {
            // A duplicate disk id throws instead of replacing the existing entry.
            if (_mounts.ContainsKey(diskId))
                throw new InvalidOperationException($"Disk {diskId} is already mounted");
            _mounts[diskId] = new MountEntry(vhdPath, volume, diskName);
        }
    }

    /// <summary>
    /// Attempts to remove a mounted disk by disk ID.
    /// </summary>
    public MountEntry? TryRemoveMount(string diskId)
    {
        lock (_lock)
        {
            return _mounts.Remove(diskId, out var entry) ? entry : null;
        }
    }

    /// <summary>
    /// Removes a mount by VHD path.
    /// </summary>
    public string? TryRemoveMountByVhd(string vhdPath)
    {
        lock (_lock)
        {
            foreach (var (diskId, entry) in _mounts)
            {
                // Paths match ignoring case, while disk id keys stay ordinal and case-sensitive.
                if (string.Equals(entry.VhdPath, vhdPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first match is removed; returning at once means the enumeration
                    // never continues after the dictionary changes.
                    _mounts.Remove(diskId);
                    return diskId;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Checks if a disk is mounted.
    /// </summary>
    public bool HasMountByDiskId(string diskId)
    {
        lock (_lock) { return _mounts.ContainsKey(diskId); }
    }

    /// <summary>
    /// Clears all mounts (e.g., when hardware goes offline).
    /// </summary>
    public void ClearAllMounts()
    {
        lock (_lock) { _mounts.Clear(); }
    }

    /// <summary>
    /// Transitions to a new state. Throws InvalidOperationException if transition is invalid.
    /// No-op for same-state transitions (idempotent).
    /// </summary>
    public void TransitionTo(AppState newState)
    {
        lock (_lock)
        {
            // Checked before the table, so staying in a state succeeds even where the table has no
            // self-entry.
            if (_state == newState) return;

            if (!ValidTransitions.TryGetValue(_state, out var allowed) || !allowed.Contains(newState))
                throw new InvalidOperationException($"Invalid state transition: {_state} → {newState}");

            _state = newState;
        }
    }

    /// <summary>
    /// Clears all session data and returns to SignedOut state.
    /// </summary>
    public void ClearSession()
    {
        lock (_lock)
        {
            _bearerToken = null;
            _deviceId = null;
            _mounts.Clear();
            // Sets SignedOut directly from any state, bypassing the transition table.
            _state = AppState.SignedOut;
        }
    }

    /// <summary>
    /// Disposes the session and its device identity.
    /// </summary>
    public void Dispose()
    {
        Identity.Dispose();
    }
}
