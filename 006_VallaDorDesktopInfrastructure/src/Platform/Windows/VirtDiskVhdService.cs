/*
 * Creates, attaches and detaches VHDX files through native VirtDisk calls. PowerShell storage
 * cmdlets, run through ProcessRunner, handle initializing and formatting a new disk, assigning or
 * reading drive letters and volume paths, and renaming volumes. Every disk is attached with a
 * permanent lifetime and no automatic drive letter, so the attachment survives the handle being
 * closed; any letter is added afterwards by script, with the disk located through the number
 * parsed from its physical path. Create, attach, attach-without-letter and detach each run their
 * internal method under one shared semaphore, so only one of them works at a time. Most failures
 * come back as VhdResult values carrying a formatted Win32 message rather than as exceptions.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Core.Services;
using VallaDor.Desktop.Infrastructure.Common;
using VallaDor.Desktop.Infrastructure.Platform.Windows.Interop;

namespace VallaDor.Desktop.Infrastructure.Platform.Windows;

/// <summary>
/// Windows VHD/VHDX service using the VirtDisk API directly (no diskpart).
/// Implements <see cref="IVhdService"/>; serialised via SemaphoreSlim.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VirtDiskVhdService : IVhdService, IDisposable
{
    private readonly ILogger<VirtDiskVhdService> _logger;
    /// <summary>
    /// One-slot semaphore shared by CreateAsync, AttachAsync, DetachAsync and
    /// AttachWithoutLetterAsync; the rename, volume-path and drive-letter calls do not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Win32 codes that DetachInternalAsync treats as "already detached", so detaching a missing or
    /// unattached disk reports success.
    /// </summary>
    private const int ERROR_NOT_FOUND = 1168;
    private const int ERROR_DEV_NOT_EXIST = 55;
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_PATH_NOT_FOUND = 3;

    /// <summary>
    /// Buffer size in bytes passed to GetVirtualDiskPhysicalPath; 520 bytes hold 260 UTF-16
    /// characters, matching the StringBuilder capacity in GetDiskNumber.
    /// </summary>
    private const int PhysicalPathBufferSize = 520;
    private const int MaxNtfsLabelLength = 32;
    /// <summary>
    /// Characters stripped by SanitizeVolumeLabel before a label is embedded in a PowerShell
    /// command.
    /// </summary>
    private static readonly char[] InvalidNtfsLabelChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    /// <summary>
    /// 2L &lt;&lt; 40 is 2,199,023,255,552 bytes (2 TiB), the maximum size of every VHDX created
    /// here; the CreateInternalAsync log reports it as 2,097,152 MB.
    /// </summary>
    private const long DefaultMaxSizeBytes = 2L << 40;
    /// <summary>
    /// Returned by AttachVirtualDisk when the image is already attached; the attach paths reuse the
    /// existing disk instead of failing.
    /// </summary>
    private const int ERROR_SHARING_VIOLATION = 32;

    public VirtDiskVhdService(ILogger<VirtDiskVhdService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Dispose()
    {
        // Once the gate is disposed, any later gated call throws ObjectDisposedException from
        // WaitAsync.
        _gate.Dispose();
    }

    public async Task<VhdResult> CreateAsync(string vhdPath, SensitiveString? encryptionPassword = null, string? volumeLabel = null, CancellationToken ct = default)
    {
        // The password has no effect on the created disk; it only produces this log warning.
        if (encryptionPassword is not null)
            _logger.LogWarning("VirtDisk API does not support VHD-level encryption; encryptionPassword ignored. Use BitLocker for volume encryption.");

        // Waiting honours the token, so a cancelled caller never enters the gate; releasing in
        // finally frees the slot even when the inner call throws.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await CreateInternalAsync(vhdPath, volumeLabel, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<VhdResult> AttachAsync(string vhdPath, SensitiveString? password = null, CancellationToken ct = default)
    {
        // As in CreateAsync, a supplied password is only reported as ignored.
        if (password is not null)
            _logger.LogWarning("VirtDisk API does not support VHD-level decryption; password ignored. Use BitLocker for volume unlock.");

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await AttachInternalAsync(vhdPath, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<VhdResult> DetachAsync(string vhdPath, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await DetachInternalAsync(vhdPath, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RenameVolumeAsync(string volumePath, string newLabel, CancellationToken ct = default)
    {
        // Example: "E:\" trims to "E:" and then to "E", the bare letter that Set-Volume
        // -DriveLetter takes.
        var driveLetter = volumePath.TrimEnd('\\', '/').TrimEnd(':');
        // The letter is validated before it is interpolated into the command string.
        VallaDor.Desktop.Infrastructure.Common.ProcessRunner.ValidateVolumeLetter(driveLetter);

        var safeLabel = SanitizeVolumeLabel(newLabel);
        var (exitCode, output) = await ProcessRunner.RunAsync("powershell",
            ["-NoProfile", "-NonInteractive", "-Command",
             $"Set-Volume -DriveLetter {driveLetter} -NewFileSystemLabel '{safeLabel}' -ErrorAction Stop"],
            _logger, ct).ConfigureAwait(false);

        // A nonzero exit is only logged; the method completes normally either way.
        if (exitCode != 0)
            _logger.LogWarning("Volume rename failed for {Volume}: {Output}", volumePath, output);
        else
            _logger.LogInformation("Volume renamed: {Volume} -> {Label}", volumePath, newLabel);
    }

    /// <summary>
    /// True because attaching and lettering are separate steps here: AttachWithoutLetterAsync
    /// returns a disk number that AssignDriveLetterAsync or GetVolumeGuidPathAsync can use later.
    /// </summary>
    public bool SupportsSplitAttach => true;

    public async Task<VhdResult> AttachWithoutLetterAsync(string vhdPath, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await AttachWithoutLetterInternalAsync(vhdPath, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> GetVolumeGuidPathAsync(int diskNumber, CancellationToken ct = default)
    {
        var diskIdStr = diskNumber.ToString();
        // Picks the first partition that is neither Reserved nor System, then that partition's
        // first access path starting with \\?\Volume; the script exits with 1 when either is
        // missing.
        var (exitCode, output) = await ProcessRunner.RunAsync("powershell",
            ["-NoProfile", "-NonInteractive", "-Command",
             "$part = Get-Partition -DiskNumber " + diskIdStr + " | Where-Object { $_.Type -ne 'Reserved' -and $_.Type -ne 'System' } | Select-Object -First 1; " +
             "if ($null -eq $part) { Write-Error 'No data partition found'; exit 1 }; " +
             "$guid = $part.AccessPaths | Where-Object { $_ -like '\\\\?\\Volume*' } | Select-Object -First 1; " +
             "if ($null -eq $guid) { Write-Error 'No volume GUID path found'; exit 1 }; " +
             "Write-Output $guid"],
            _logger, ct).ConfigureAwait(false);

        // A nonzero exit and blank output both yield null, so callers get either a volume path or
        // nothing.
        if (exitCode != 0)
        {
            _logger.LogError("Failed to get volume GUID for disk {DiskNumber}: {Output}", diskNumber, output);
            return null;
        }
        var guid = output.Trim();
        return string.IsNullOrEmpty(guid) ? null : guid;
    }

    /// <summary>
    /// Runs without taking the gate, unlike the attach and detach calls.
    /// </summary>
    public Task<string?> AssignDriveLetterAsync(int diskNumber, CancellationToken ct = default)
        => AssignDriveLetterInternalAsync(diskNumber, ct);

    // ── Internal: attach without letter ───────────────────────────────────────

    private async Task<VhdResult> AttachWithoutLetterInternalAsync(string vhdPath, CancellationToken ct)
    {
        // Follows the same open-and-attach steps as AttachInternalAsync, but stops at the disk
        // number and never assigns a letter.
        VallaDor.Desktop.Infrastructure.Common.ProcessRunner.ValidateFilePath(vhdPath);
        if (!File.Exists(vhdPath))
        {
            return new VhdResult(Success: false, ErrorMessage: $"VHD file not found: {vhdPath}");
        }

        _logger.LogInformation("Attaching VHD (no letter): {Path}", vhdPath);

        // Task.Run keeps the blocking native open off the caller's thread; the token can only stop
        // the work before it starts.
        var (handle, openResult) = await Task.Run(() => OpenDisk(vhdPath), ct).ConfigureAwait(false);
        if (openResult != (int)WinError.ERROR_SUCCESS)
        {
            // The handle may be set even when the open failed, so it is disposed before returning.
            handle?.Dispose();
            var error = FormatError("OpenVirtualDisk", openResult);
            _logger.LogError("{Error} for {Path}", error, vhdPath);
            return new VhdResult(Success: false, ErrorMessage: error);
        }

        // Closing this handle does not detach the disk, because Attach always requests a permanent
        // lifetime.
        using (handle)
        {
            var attachResult = Attach(handle, suppressAutoPlay: true);
            // Already attached: nothing is detached if the disk number cannot be read, since this
            // call did not make the attachment.
            if (attachResult == ERROR_SHARING_VIOLATION)
            {
                _logger.LogInformation("VHD already attached, reusing: {Path}", vhdPath);
                var diskNumberExisting = GetDiskNumber(handle);
                return diskNumberExisting >= 0
                    ? new VhdResult(Success: true, DiskNumber: diskNumberExisting)
                    : new VhdResult(Success: false, ErrorMessage: "VHD already attached but could not determine disk number");
            }

            if (attachResult != (int)WinError.ERROR_SUCCESS)
            {
                var error = FormatError("AttachVirtualDisk", attachResult);
                _logger.LogError("{Error} for {Path}", error, vhdPath);
                return new VhdResult(Success: false, ErrorMessage: error);
            }

            var diskNumber = GetDiskNumber(handle);
            if (diskNumber < 0)
            {
                // Undoes the attach just made, because a disk with no known number cannot be
                // handed to the caller.
                DetachQuiet(handle);
                return new VhdResult(Success: false, ErrorMessage: "Failed to determine disk number after attach");
            }

            _logger.LogInformation("VHD attached (no letter): {Path} -> disk {DiskNumber}", vhdPath, diskNumber);
            return new VhdResult(Success: true, DiskNumber: diskNumber);
        }
    }

    // ── Internal: create ──────────────────────────────────────────────────────

    private async Task<VhdResult> CreateInternalAsync(string vhdPath, string? volumeLabel, CancellationToken ct)
    {
        // Creates a 2 TiB maximum VHDX, attaches it without a letter, then initializes it as GPT
        // with one NTFS partition; the result carries only the disk number.
        VallaDor.Desktop.Infrastructure.Common.ProcessRunner.ValidateFilePath(vhdPath);
        // The parent folder must exist before CreateVirtualDisk can write the file.
        Directory.CreateDirectory(Path.GetDirectoryName(vhdPath)!);
        var sizeBytes = (ulong)DefaultMaxSizeBytes;

        _logger.LogInformation("Creating VHD via VirtDisk API: {Path} ({SizeMb} MB)", vhdPath, sizeBytes / (1024 * 1024));

        var storageType = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.VirtualStorageType.Vhdx;

        // Version selects which parameter member VirtDisk reads, so it must name the V2 member
        // that is filled in; logical and physical sectors are both 512 bytes.
        var createParams = new VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.CreateParameters
        {
            Version = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.CreateVersion.Version2,
            V2 = new VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.CreateParametersV2
            {
                MaximumSize = sizeBytes,
                BlockSizeInBytes = 0,
                SectorSizeInBytes = 512,
                PhysicalSectorSizeInBytes = 512
            }
        };

        // The native create runs on a pool thread, and its handle and status come back together as
        // one tuple.
        var (handle, createResult) = await Task.Run(() =>
        {
            var result = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.CreateVirtualDisk(
                ref storageType, vhdPath,
                VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AccessMask.None,
                IntPtr.Zero,
                VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.CreateFlag.None,
                0,
                ref createParams,
                IntPtr.Zero,
                out var h);
            return (h, result);
        }, ct).ConfigureAwait(false);

        if (createResult != (int)WinError.ERROR_SUCCESS)
        {
            handle?.Dispose();
            var error = FormatError("CreateVirtualDisk", createResult);
            _logger.LogError("{Error} for {Path}", error, vhdPath);
            return new VhdResult(Success: false, ErrorMessage: error);
        }

        // From here the handle is disposed in finally on every path; each failure after a
        // successful attach detaches first, so no permanent attachment is left behind.
        try
        {
            var attachResult = Attach(handle, suppressAutoPlay: true);
            if (attachResult != (int)WinError.ERROR_SUCCESS)
            {
                var error = FormatError("AttachVirtualDisk", attachResult);
                _logger.LogError("{Error} for {Path}", error, vhdPath);
                return new VhdResult(Success: false, ErrorMessage: error);
            }

            var diskNumber = GetDiskNumber(handle);
            if (diskNumber < 0)
            {
                DetachQuiet(handle);
                return new VhdResult(Success: false, ErrorMessage: "Failed to determine physical disk number after attach");
            }

            // A null label falls back to "VallaDor".
            if (!await InitializeAndFormatAsync(diskNumber, volumeLabel ?? "VallaDor", ct).ConfigureAwait(false))
            {
                DetachQuiet(handle);
                return new VhdResult(Success: false, ErrorMessage: "Failed to initialize and format the virtual disk");
            }

            _logger.LogInformation("VHD created and formatted (no letter): {Path} -> disk {DiskNumber}", vhdPath, diskNumber);
            return new VhdResult(Success: true, DiskNumber: diskNumber);
        }
        finally
        {
            handle.Dispose();
        }
    }

    // ── Internal: attach ──────────────────────────────────────────────────────

    private async Task<VhdResult> AttachInternalAsync(string vhdPath, CancellationToken ct)
    {
        // Attaches an existing file, then assigns a drive letter by script; the letter is returned
        // in VolumeLetter.
        VallaDor.Desktop.Infrastructure.Common.ProcessRunner.ValidateFilePath(vhdPath);
        if (!File.Exists(vhdPath))
        {
            return new VhdResult(Success: false, ErrorMessage: $"VHD file not found: {vhdPath}");
        }

        _logger.LogInformation("Attaching VHD: {Path}", vhdPath);

        var (handle, openResult) = await Task.Run(() => OpenDisk(vhdPath), ct).ConfigureAwait(false);
        if (openResult != (int)WinError.ERROR_SUCCESS)
        {
            handle?.Dispose();
            var error = FormatError("OpenVirtualDisk", openResult);
            _logger.LogError("{Error} for {Path}", error, vhdPath);
            return new VhdResult(Success: false, ErrorMessage: error);
        }

        using (handle)
        {
            // No letter is given at attach time; AssignLetterAfterAttach adds one afterwards
            // through the script.
            var attachResult = Attach(handle, suppressAutoPlay: true);
            if (attachResult == ERROR_SHARING_VIOLATION)
            {
                _logger.LogInformation("VHD already attached, reusing: {Path}", vhdPath);
                return await ReuseAttachedDiskAsync(handle, vhdPath, ct).ConfigureAwait(false);
            }

            if (attachResult != (int)WinError.ERROR_SUCCESS)
            {
                var error = FormatError("AttachVirtualDisk", attachResult);
                _logger.LogError("{Error} for {Path}", error, vhdPath);
                return new VhdResult(Success: false, ErrorMessage: error);
            }

            // detachOnFailure is true because this call made the attachment and undoes it when the
            // disk number cannot be found.
            return await AssignLetterAfterAttach(handle, vhdPath, detachOnFailure: true, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handles an image that was already attached: finds its disk number and ensures it has a
    /// letter, but never detaches, since this call did not attach it.
    /// </summary>
    private async Task<VhdResult> ReuseAttachedDiskAsync(SafeFileHandle handle, string vhdPath, CancellationToken ct)
    {
        var diskNumber = GetDiskNumber(handle);
        if (diskNumber < 0)
        {
            return new VhdResult(Success: false, ErrorMessage: "VHD already attached but could not determine disk number");
        }

        var letter = await AssignDriveLetterInternalAsync(diskNumber, ct).ConfigureAwait(false);
        // A missing letter still counts as Success with an explanatory ErrorMessage, so callers
        // must check VolumeLetter as well as Success.
        if (letter == null)
        {
            _logger.LogWarning("VHD already attached but no drive letter assigned for {Path}", vhdPath);
            return new VhdResult(Success: true, ErrorMessage: "Already attached but no drive letter assigned");
        }

        _logger.LogInformation("VHD reused: {Path} -> {Letter}:", vhdPath, letter);
        return new VhdResult(Success: true, VolumeLetter: letter);
    }

    /// <summary>
    /// detachOnFailure only applies when the disk number is missing; a missing letter leaves the
    /// disk attached and is reported as success without a VolumeLetter.
    /// </summary>
    private async Task<VhdResult> AssignLetterAfterAttach(SafeFileHandle handle, string vhdPath, bool detachOnFailure, CancellationToken ct)
    {
        var diskNumber = GetDiskNumber(handle);
        if (diskNumber < 0)
        {
            if (detachOnFailure)
            {
                DetachQuiet(handle);
            }

            return new VhdResult(Success: false, ErrorMessage: "Failed to determine disk number after attach");
        }

        var letter = await AssignDriveLetterInternalAsync(diskNumber, ct).ConfigureAwait(false);
        if (letter == null)
        {
            _logger.LogWarning("VHD attached but no drive letter assigned for {Path}", vhdPath);
            return new VhdResult(Success: true, ErrorMessage: "Attached but no drive letter assigned");
        }

        _logger.LogInformation("VHD attached: {Path} -> {Letter}:", vhdPath, letter);
        return new VhdResult(Success: true, VolumeLetter: letter);
    }

    // ── Internal: detach ──────────────────────────────────────────────────────

    private async Task<VhdResult> DetachInternalAsync(string vhdPath, CancellationToken ct)
    {
        // Opens the image again by path, because the handles from earlier attaches were closed
        // when those calls returned.
        VallaDor.Desktop.Infrastructure.Common.ProcessRunner.ValidateFilePath(vhdPath);

        _logger.LogInformation("Detaching VHD: {Path}", vhdPath);

        // Open and detach run together on one pool thread; an open failure code is returned as the
        // detach result, so the checks below cover both.
        var detachResult = await Task.Run(() =>
        {
            var (handle, result) = OpenDisk(vhdPath);
            if (result != (int)WinError.ERROR_SUCCESS)
            {
                handle?.Dispose();
                return result;
            }

            using (handle)
            {
                return VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.DetachVirtualDisk(
                    handle, VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.DetachFlag.None, 0);
            }
        }, ct).ConfigureAwait(false);

        // Example: if the file was deleted, the open fails with 2 and the method reports success,
        // so repeated detaches do not fail.
        if (detachResult == ERROR_FILE_NOT_FOUND || detachResult == ERROR_PATH_NOT_FOUND ||
            detachResult == ERROR_DEV_NOT_EXIST || detachResult == ERROR_NOT_FOUND)
        {
            _logger.LogInformation("VHD already detached or not found: {Path}", vhdPath);
            return new VhdResult(Success: true);
        }

        if (detachResult != (int)WinError.ERROR_SUCCESS)
        {
            var error = FormatError("DetachVirtualDisk", detachResult);
            _logger.LogError("{Error} for {Path}", error, vhdPath);
            return new VhdResult(Success: false, ErrorMessage: error);
        }

        _logger.LogInformation("VHD detached: {Path}", vhdPath);
        return new VhdResult(Success: true);
    }

    // ── Internal: shared helpers ──────────────────────────────────────────────

    private static (SafeFileHandle handle, int result) OpenDisk(string vhdPath)
    {
        // Always opens as VHDX with version-2 parameters, no access mask and no flags; the handle
        // is returned even on failure, and every caller disposes it.
        var storageType = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.VirtualStorageType.Vhdx;

        var openParams = new VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.OpenParametersV2
        {
            Version = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.OpenVersion.Version2
        };

        var result = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.OpenVirtualDisk(
            ref storageType, vhdPath,
            VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AccessMask.None,
            VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.OpenFlag.None,
            ref openParams, out var h);
        return (h, result);
    }

    /// <summary>
    /// Every attach uses PermanentLifetime, so the disk stays attached after the handle closes and
    /// is removed only by an explicit detach.
    /// </summary>
    private static int Attach(SafeFileHandle handle, bool suppressAutoPlay = false)
    {
        var attachParams = new VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AttachParameters
        {
            Version = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AttachVersion.Version1
        };

        var flags = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AttachFlag.PermanentLifetime;
        if (suppressAutoPlay)
        {
            // NoDriveLetter prevents Windows from assigning a drive letter and triggering AutoPlay.
            flags |= VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AttachFlag.NoDriveLetter;
        }

        return VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.AttachVirtualDisk(
            handle, IntPtr.Zero,
            flags,
            0, ref attachParams, IntPtr.Zero);
    }

    /// <summary>
    /// Rollback detach whose status is discarded, because the caller already has a failure to
    /// report.
    /// </summary>
    private static void DetachQuiet(SafeFileHandle handle)
    {
        VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.DetachVirtualDisk(
            handle, VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.DetachFlag.None, 0);
    }

    /// <summary>
    /// Reads a physical path such as \\.\PhysicalDrive3, removes the prefix case-insensitively and
    /// parses 3; an API error or any other shape yields -1, which every caller checks.
    /// </summary>
    private int GetDiskNumber(SafeFileHandle handle)
    {
        var bufferSize = PhysicalPathBufferSize;
        var buffer = new System.Text.StringBuilder(260);
        var result = VallaDor.Desktop.Infrastructure.Platform.Windows.Interop.VirtDisk.GetVirtualDiskPhysicalPath(handle, ref bufferSize, buffer);
        if (result != (int)WinError.ERROR_SUCCESS)
            return -1;

        var physicalPath = buffer.ToString();
        _logger.LogDebug("VHD physical path: {PhysicalPath}", physicalPath);

        // Format: \\.\PhysicalDriveN
        if (!int.TryParse(physicalPath.Replace(@"\\.\PhysicalDrive", "", StringComparison.OrdinalIgnoreCase), out var diskNumber))
            return -1;

        return diskNumber;
    }

    /// <summary>
    /// Uses the same partition choice as GetVolumeGuidPathAsync; a letter is added only when the
    /// partition has none, so a disk that already has a letter keeps it.
    /// </summary>
    private async Task<string?> AssignDriveLetterInternalAsync(int diskNumber, CancellationToken ct)
    {
        _logger.LogInformation("Assigning drive letter for disk {DiskNumber}", diskNumber);

        var diskIdStr = diskNumber.ToString();
        var (exitCode, output) = await ProcessRunner.RunAsync("powershell",
            ["-NoProfile", "-NonInteractive", "-Command",
             "$part = Get-Partition -DiskNumber " + diskIdStr + " | Where-Object { $_.Type -ne 'Reserved' -and $_.Type -ne 'System' } | Select-Object -First 1; " +
             "if ($null -eq $part) { Write-Error 'No data partition found'; exit 1 }; " +
             "if (-not $part.DriveLetter -or $part.DriveLetter -eq [char]0) { Add-PartitionAccessPath -DiskNumber $part.DiskNumber -PartitionNumber $part.PartitionNumber -AssignDriveLetter -ErrorAction Stop; $part = Get-Partition -DiskNumber $part.DiskNumber -PartitionNumber $part.PartitionNumber }; " +
             "Write-Output $part.DriveLetter"],
            _logger, ct).ConfigureAwait(false);

        if (exitCode != 0)
        {
            _logger.LogError("Assign drive letter failed for disk {DiskNumber}: {Output}", diskNumber, output);
            return null;
        }

        // Takes the last uppercase A–Z character of the trimmed output, so "F" gives "F"; output
        // with no such character gives null through the default char.
        var letter = output.Trim().LastOrDefault(c => c >= 'A' && c <= 'Z');
        return letter == default ? null : letter.ToString();
    }

    /// <summary>
    /// Initializes the disk as GPT, creates one partition using the whole disk and formats it NTFS
    /// in a single script; -ErrorAction Stop keeps a failed step from running the later ones.
    /// </summary>
    private async Task<bool> InitializeAndFormatAsync(int diskNumber, string volumeLabel, CancellationToken ct)
    {
        _logger.LogInformation("Initializing and formatting disk {DiskNumber} with label '{Label}'", diskNumber, volumeLabel);

        // The label is cleaned before it is placed inside single quotes in the command.
        var safeLabel = SanitizeVolumeLabel(volumeLabel);
        var diskIdStr = diskNumber.ToString();
        var (exitCode, output) = await ProcessRunner.RunAsync("powershell",
            ["-NoProfile", "-NonInteractive", "-Command",
             $"Initialize-Disk -Number {diskIdStr} -PartitionStyle GPT -ErrorAction Stop; " +
             $"$part = New-Partition -DiskNumber {diskIdStr} -UseMaximumSize -ErrorAction Stop; " +
             $"Format-Volume -Partition $part -FileSystem NTFS -NewFileSystemLabel '{safeLabel}' -Confirm:$false -ErrorAction Stop | Out-Null"],
            _logger, ct).ConfigureAwait(false);

        if (exitCode != 0)
        {
            _logger.LogError("Initialize/format failed for disk {DiskNumber}: {Output}", diskNumber, output);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Example: "My:Data?" loses ':' and '?' and becomes "MyData"; a 40-character label is cut to
    /// its first 32 characters before escaping.
    /// </summary>
    private static string SanitizeVolumeLabel(string label)
    {
        var safe = string.Concat(label.Where(c => !InvalidNtfsLabelChars.Contains(c)));
        if (safe.Length > MaxNtfsLabelLength)
            safe = safe[..MaxNtfsLabelLength];
        // Escape for a single-quoted PowerShell string literal.
        return ProcessRunner.EscapePowerShellLiteral(safe);
    }

    /// <summary>
    /// Produces text such as "AttachVirtualDisk failed: &lt;system message&gt; (32)", with the
    /// message looked up from the Win32 code.
    /// </summary>
    private static string FormatError(string operation, int errorCode)
    {
        return $"{operation} failed: {new Win32Exception(errorCode).Message} ({errorCode})";
    }
}
