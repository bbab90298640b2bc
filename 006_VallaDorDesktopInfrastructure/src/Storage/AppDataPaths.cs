/*
 * Builds every path the app uses under a VallaDor folder in the per-user local application data
 * directory and creates that tree. It also supplies a write-to-temp-then-replace helper, and
 * EnsureDirectories deletes any .tmp files that helper leaves behind.
 */
namespace VallaDor.Desktop.Infrastructure.Storage;

public static class AppDataPaths
{
    /// <summary>
    /// Computed once, on first use of the type; the sub-directory properties rebuild their paths
    /// from it on each access.
    /// </summary>
    private static readonly string _baseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaDor");

    public static string BaseDir => _baseDir;
    public static string LogsDir => Path.Combine(_baseDir, "logs");
    public static string VaultsDir => Path.Combine(_baseDir, "vaults");

    [Obsolete("Legacy path. Current state is stored in state.dat via ActiveMountsStore.")]
    public static string ActiveMountsFile => Path.Combine(_baseDir, "active-mounts.json");

    /// <summary>Creates the AppData directory tree. Idempotent.
    /// Cleans up stale .tmp files from crashed atomic writes.</summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(_baseDir);
        Directory.CreateDirectory(LogsDir);
        var vaults = Directory.CreateDirectory(VaultsDir);

        if (OperatingSystem.IsWindows())
        {
            // Hide vaults dir from casual browsing
            vaults.Attributes |= FileAttributes.Hidden | FileAttributes.System;
        }

        try
        {
            // Only the base directory itself is searched, so this removes leftovers from atomic
            // writes whose target sits directly in it.
            foreach (var file in Directory.EnumerateFiles(_baseDir, "*.tmp"))
                File.Delete(file);
        }
        catch (IOException)
        {
            // best-effort cleanup
        }
    }

    public static string PlatformExtension =>
        OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() ? ".sparsebundle" : ".vhdx";

    public static string GetSlot1Path(string diskId) =>
        Path.Combine(VaultsDir, diskId + PlatformExtension);

    public static string GetFilePath(string fileName) =>
        Path.Combine(_baseDir, fileName);

    /// <summary>Writes content to filePath atomically (write temp file → replace).</summary>
    public static async Task AtomicWriteAsync(string filePath, string content, CancellationToken ct = default)
    {
        var tempPath = filePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, content, ct).ConfigureAwait(false);

        // If the process stops before this move, the target keeps its old content and only the
        // .tmp file is left.
        File.Move(tempPath, filePath, overwrite: true);
    }
}
