namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>Opens a web address in the user's browser.</summary>
public interface IBrowserLauncher
{
    bool TryOpen(string url);
}
