using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Infrastructure.Common;

namespace VallaDor.Desktop.Infrastructure.Platform.MacOS;

[SupportedOSPlatform("macos")]
public sealed partial class HdiutilDiskService(ILogger<HdiutilDiskService> _logger) : IVhdService
{
    public async Task<VhdResult> CreateAsync(
        string vhdPath,
        SensitiveString? encryptionPassword = null,
        string? volumeLabel = null,
        CancellationToken ct = default)
    {
        // Ensure .sparsebundle extension
        var needsRename = !vhdPath.EndsWith(".sparsebundle", StringComparison.OrdinalIgnoreCase);
        // hdiutil works on the .sparsebundle path. The bundle is moved back to the caller's exact
        // path after detaching, so callers always find it under vhdPath.
        var bundlePath = needsRename ? $"{vhdPath}.sparsebundle" : vhdPath;

        // 2,097,152 MB is 2 TiB of maximum size. A sparse bundle only takes disk space as data is
        // written, so the large cap does not use space up front.
        const long sizeMB = 2_097_152;
        // The default label comes from the file name without its extension, e.g. "/x/Work.img"
        // gives "VallaDor-Work".
        var volName = volumeLabel ?? $"VallaDor-{Path.GetFileNameWithoutExtension(vhdPath)}";

        var args = new List<string>
        {
            "create",
            "-size", $"{sizeMB}m"
        };

        if (encryptionPassword is not null)
        {
            // -stdinpass makes hdiutil read the password from standard input. RunHdiutilAsync
            // pipes the password there, so it never appears in the argument list.
            args.AddRange(["-encryption", "AES-256", "-type", "SPARSEBUNDLE", "-fs", "APFS",
                           "-volname", volName, "-stdinpass"]);
        }
        else
        {
            args.AddRange(["-type", "SPARSEBUNDLE", "-fs", "APFS", "-volname", volName]);
        }

        args.Add(bundlePath);

        var (exit, output) = await RunHdiutilAsync(args, encryptionPassword, ct).ConfigureAwait(false);

        if (exit != 0)
        {
            _logger.LogError("hdiutil create failed: {Output}", output);
            return new VhdResult(Success: false, VolumeLetter: null, ErrorMessage: output);
        }

        // hdiutil create -size auto-mounts the new sparsebundle.
        // Detach before rename to avoid "Directory not empty" — the volume
        // directory at /Volumes/<volName> conflicts with the .sparsebundle path.
        // The mount is looked up by the new image, so another volume of the same name is kept.
        var (_, infoOutput) = await ProcessRunner.RunAsync("hdiutil", ["info"], _logger, ct).ConfigureAwait(false);
        var autoMountPath = FindMountPointForImage(infoOutput, bundlePath);
        if (autoMountPath is not null)
        {
            _logger.LogDebug("Auto-mounted volume detected after create, detaching before rename");
            // The exit code is ignored here. If the detach fails, the Directory.Move below may
            // throw.
            await ProcessRunner.RunAsync("hdiutil", ["detach", autoMountPath, "-force"], _logger, ct).ConfigureAwait(false);
        }

        // Rename back to the requested path if the extension was appended
        if (needsRename && Directory.Exists(bundlePath))
        {
            Directory.Move(bundlePath, vhdPath);
        }

        // Both branches give the path the caller passed in, because bundlePath equals vhdPath when
        // no rename was needed.
        var finalPath = needsRename ? vhdPath : bundlePath;

        // Attach to get the mount point
        var attachResult = await AttachAsync(finalPath, encryptionPassword, ct).ConfigureAwait(false);
        if (!attachResult.Success)
        {
            // On failure the image has already been created and renamed. The attach failure is
            // returned as is and nothing is removed.
            return attachResult;
        }

        _logger.LogInformation("Sparsebundle created and mounted: {Path} -> {Volume}", finalPath, attachResult.VolumeLetter);
        return new VhdResult(Success: true, VolumeLetter: attachResult.VolumeLetter, ErrorMessage: null);
    }

    public async Task<VhdResult> AttachAsync(string vhdPath, SensitiveString? password = null, CancellationToken ct = default)
    {
        var bundlePath = ResolveBundlePath(vhdPath);
        if (bundlePath is null)
        {
            return new VhdResult(Success: false, VolumeLetter: null, ErrorMessage: $"Sparsebundle not found: {vhdPath}");
        }

        var args = password is not null
            ? new List<string> { "attach", bundlePath, "-stdinpass" }
            : new List<string> { "attach", bundlePath };

        var (exit, output) = await RunHdiutilAsync(args, password, ct).ConfigureAwait(false);

        if (exit != 0)
        {
            _logger.LogError("hdiutil attach failed: {Output}", output);
            return new VhdResult(Success: false, VolumeLetter: null, ErrorMessage: output);
        }

        var mountPoint = ParseMountPoint(output);
        if (mountPoint is null)
        {
            _logger.LogWarning("Could not parse mount point from hdiutil output");
            // This still counts as success with a null VolumeLetter. Callers must handle a mounted
            // image whose location is unknown.
            return new VhdResult(Success: true, VolumeLetter: null, ErrorMessage: "Attached but could not determine mount point");
        }

        _logger.LogInformation("Sparsebundle attached: {Path} -> {Mount}", bundlePath, mountPoint);
        return new VhdResult(Success: true, VolumeLetter: mountPoint, ErrorMessage: null);
    }

    public async Task<VhdResult> DetachAsync(string vhdPath, CancellationToken ct = default)
    {
        // If vhdPath is already a /Volumes/ mount point, detach directly.
        // Otherwise resolve the bundle path and find its mount point.
        string? detachTarget;
        // The check is ordinal and case-sensitive. Any path under /Volumes/ is detached directly,
        // even if it is not an image mount.
        if (vhdPath.StartsWith("/Volumes/", StringComparison.Ordinal))
        {
            detachTarget = vhdPath;
        }
        else
        {
            // When no bundle exists on disk, the raw path is still searched for in the hdiutil
            // info output.
            var bundlePath = ResolveBundlePath(vhdPath) ?? vhdPath;

            // Find the mount point via hdiutil info
            var (_, infoOutput) = await ProcessRunner.RunAsync("hdiutil", ["info"], _logger, ct).ConfigureAwait(false);
            detachTarget = FindMountPointForImage(infoOutput, bundlePath);

            if (detachTarget is null)
            {
                _logger.LogWarning("Could not find mount point for {Path} — skipping detach", vhdPath);
                return new VhdResult(Success: false, VolumeLetter: null, ErrorMessage: $"No mount point found for: {vhdPath}");
            }
        }

        var (exit, output) = await ProcessRunner.RunAsync("hdiutil", ["detach", detachTarget, "-force"], _logger, ct).ConfigureAwait(false);

        if (exit != 0)
        {
            _logger.LogError("hdiutil detach failed for {Target}: {Output}", detachTarget, output);
            return new VhdResult(Success: false, VolumeLetter: null, ErrorMessage: output);
        }

        _logger.LogInformation("Sparsebundle detached: {Target}", detachTarget);
        return new VhdResult(Success: true, VolumeLetter: null, ErrorMessage: null);
    }

    public async Task RenameVolumeAsync(
        string volumePath,
        string newLabel,
        CancellationToken ct = default)
    {
        // A failed rename is only logged and never thrown, so callers cannot tell whether the
        // label changed.
        var (exit, output) = await ProcessRunner.RunAsync("diskutil", ["rename", volumePath, newLabel], _logger, ct).ConfigureAwait(false);
        if (exit != 0)
        {
            _logger.LogWarning("diskutil rename failed for {Volume}: {Output}", volumePath, output);
        }
        else
        {
            _logger.LogInformation("Volume renamed: {Volume} -> {Label}", volumePath, newLabel);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Run hdiutil with optional password piped via stdin.
    /// </summary>
    private Task<(int ExitCode, string Output)> RunHdiutilAsync(
        IReadOnlyList<string> args,
        SensitiveString? password,
        CancellationToken ct)
    {
        // Only the stdin path sets a 30-second timeout. An attach or create with a password that
        // hangs waiting for input ends instead of blocking.
        return password is not null
            ? ProcessRunner.RunWithStdinAsync("hdiutil", args, password, _logger, ct, timeoutMs: 30_000)
            : ProcessRunner.RunAsync("hdiutil", args, _logger, ct);
    }

    private static string? ResolveBundlePath(string vhdPath)
    {
        // A plain file is accepted too, so image formats other than a bundle directory can attach.
        if (Directory.Exists(vhdPath) || File.Exists(vhdPath))
        {
            return vhdPath;
        }

        // Try with .sparsebundle extension appended
        if (!vhdPath.EndsWith(".sparsebundle", StringComparison.OrdinalIgnoreCase))
        {
            var withExt = vhdPath + ".sparsebundle";
            if (Directory.Exists(withExt))
            {
                return withExt;
            }
        }

        return null;
    }

    /// <summary>
    /// hdiutil attach output ends with a line like:
    ///   /dev/disk4    48100000000000 \t Apple_APFS \t /Volumes/MyVolume
    /// We extract the first /Volumes/ path.
    /// </summary>
    internal static string? ParseMountPoint(string hdiutilOutput)
    {
        var match = MountPointRegex().Match(hdiutilOutput);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Best-effort mapping: find the mount path for an image by checking hdiutil info.
    /// </summary>
    private static string? FindMountPointForImage(string hdiutilInfoOutput, string imagePath)
    {
        // Each image block in hdiutil info is separated by a separator line.
        // Find the block whose line ends with the image path, so a path that only starts with it
        // does not match.
        var lineMatch = Regex.Match(hdiutilInfoOutput, Regex.Escape(imagePath) + @"\s*$", RegexOptions.Multiline);
        if (!lineMatch.Success)
        {
            return null;
        }
        var idx = lineMatch.Index;

        // Take the remainder of the block after the image path line
        var nextSeparator = hdiutilInfoOutput.IndexOf("================================================", idx, StringComparison.Ordinal);
        var block = nextSeparator >= 0
            ? hdiutilInfoOutput[idx..nextSeparator]
            : hdiutilInfoOutput[idx..];

        var match = MountPointRegex().Match(block);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The lazy capture stops before trailing whitespace at end of line. Multiline makes $ match
    /// each line end, so a volume name with inner spaces is kept whole. Only the first /Volumes/
    /// match is used.
    /// </summary>
    [GeneratedRegex(@"(/Volumes/.+?)(?:\s*$)", RegexOptions.Multiline)]
    private static partial Regex MountPointRegex();
}
