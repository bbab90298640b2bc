namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>Starts a helper process that unmounts these volumes if the app dies.</summary>
public interface IWatchdogService
{
    void Spawn(IReadOnlyCollection<string> mountPoints);
}
