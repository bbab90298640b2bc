/*
 * Hands a path to the operating system shell to open with its associated handler; any exception
 * from starting it becomes a false result.
 */
using System.Diagnostics;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Infrastructure.Platform;

public sealed class FileManagerService : IFileManagerService
{
    public bool TryReveal(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
