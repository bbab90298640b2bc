namespace VallaDor.Desktop.Core.Interfaces;

/// <summary>Shows a file or folder in the system's file manager.</summary>
public interface IFileManagerService
{
    bool TryReveal(string path);
}
