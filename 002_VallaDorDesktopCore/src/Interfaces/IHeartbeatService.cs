namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>
/// Sends periodic pings while started.
/// </summary>
public interface IHeartbeatService
{
    void Start();
    void Stop();
}
