/*
 * Drives BitLocker through the manage-bde command-line tool to encrypt, unlock and lock volumes,
 * turning each run's exit code and text output into a VolumeEncryptionResult. Enabling first polls
 * "-status" until BitLocker recognizes the volume, then runs "-on" with the recovery password.
 * Enable and unlock accept either a "\\?\Volume" path, passed through as is, or a validated letter
 * with a colon appended. Lock accepts only a letter. A run counts as successful on exit code zero
 * or when its output contains certain English phrases.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Models;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Infrastructure.Common;

namespace VallaDor.Desktop.Infrastructure.Platform.Windows;

/// <summary>
/// Windows BitLocker service wrapping manage-bde.exe.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ManageBdeService : IVolumeEncryptionService
{
    private readonly ILogger<ManageBdeService> _logger;
    /// <summary>
    /// Readiness polling waits 500 ms between runs, up to a 30 s deadline, so at most about 60
    /// status checks happen, fewer because each manage-bde run also takes time.
    /// </summary>
    private const int ReadyPollIntervalMs = 500;
    private const int ReadyTimeoutMs = 30_000;

    public ManageBdeService(ILogger<ManageBdeService> logger)
    {
        _logger = logger;
    }

    public async Task<VolumeEncryptionResult> EnableAsync(
        string volumeLetter,
        SensitiveString recoveryPassword,
        CancellationToken ct = default)
    {
        string volumeArg = ResolveVolumeArg(volumeLetter);

        // On timeout, "-on" is never run and the caller gets a failure result naming the volume as
        // the caller passed it.
        if (!await WaitForVolumeReadyAsync(volumeArg, ct).ConfigureAwait(false))
        {
            return new VolumeEncryptionResult(
                Success: false,
                VolumeLetter: volumeLetter,
                ErrorMessage: $"BitLocker did not recognize volume {volumeLetter} within {ReadyTimeoutMs}ms");
        }

        string pw = recoveryPassword.ToStringValue();

        var (exitCode, output) = await TryEnableAsync(volumeArg, pw, ct).ConfigureAwait(false);

        // A nonzero exit code can still count as success when the output reports that encryption
        // started or that the volume is already fully encrypted.
        if (IsEnableSuccess(output, exitCode))
        {
            _logger.LogInformation("BitLocker enabled on volume {Volume}", volumeLetter);
            return new VolumeEncryptionResult(Success: true, VolumeLetter: volumeLetter);
        }

        _logger.LogWarning(
            "Failed to enable BitLocker on {Volume}: {Output}",
            volumeLetter, output);
        // The failure result carries manage-bde's raw output as its error message.
        return new VolumeEncryptionResult(
            Success: false,
            VolumeLetter: volumeLetter,
            ErrorMessage: output);
    }

    public async Task<VolumeEncryptionResult> UnlockAsync(
        string volumeLetter,
        SensitiveString recoveryPassword,
        CancellationToken ct = default)
    {
        string volumeArg = ResolveVolumeArg(volumeLetter);
        string pw = recoveryPassword.ToStringValue();

        var (exitCode, output) = await ProcessRunner.RunAsync(
            "manage-bde",
            ["-unlock", volumeArg, "-RecoveryPassword", pw],
            _logger,
            ct).ConfigureAwait(false);

        if (IsUnlockSuccess(output, exitCode))
        {
            _logger.LogInformation("Volume {Volume} unlocked successfully", volumeLetter);
            return new VolumeEncryptionResult(Success: true, VolumeLetter: volumeLetter);
        }

        _logger.LogWarning(
            "Failed to unlock volume {Volume}: {Output}",
            volumeLetter,
            output);
        return new VolumeEncryptionResult(
            Success: false,
            VolumeLetter: volumeLetter,
            ErrorMessage: output);
    }

    public async Task<VolumeEncryptionResult> LockAsync(
        string volumeLetter,
        CancellationToken ct = default)
    {
        // Unlike enable and unlock, a volume GUID path fails validation here, because the argument
        // is always built from a letter.
        ProcessRunner.ValidateVolumeLetter(volumeLetter);

        var (exitCode, output) = await ProcessRunner.RunAsync(
            "manage-bde",
            ["-lock", volumeLetter + ":", "-ForceDismount"],
            _logger,
            ct).ConfigureAwait(false);

        if (IsLockSuccess(output, exitCode))
        {
            _logger.LogInformation("Volume {Volume} locked successfully", volumeLetter);
            return new VolumeEncryptionResult(Success: true, VolumeLetter: volumeLetter);
        }

        _logger.LogWarning(
            "Failed to lock volume {Volume}: {Output}",
            volumeLetter,
            output);
        return new VolumeEncryptionResult(
            Success: false,
            VolumeLetter: volumeLetter,
            ErrorMessage: output);
    }

    private async Task<bool> WaitForVolumeReadyAsync(string volumeArg, CancellationToken ct)
    {
        string lastOutput = "";
        // TickCount64 is monotonic milliseconds, so wall-clock changes do not move the deadline.
        // The deadline is only checked before each run, so a run started just before it can finish
        // past 30 s.
        long deadline = Environment.TickCount64 + ReadyTimeoutMs;

        while (Environment.TickCount64 < deadline)
        {
            var (exitCode, output) = await ProcessRunner.RunAsync(
                "manage-bde",
                ["-status", volumeArg],
                _logger,
                ct).ConfigureAwait(false);

            // Only the exit code decides readiness. The status text is ignored.
            if (exitCode == 0)
            {
                _logger.LogDebug("Volume {Volume} is ready for BitLocker", volumeArg);
                return true;
            }

            // The output is kept only so the timeout warning can show the most recent reply.
            lastOutput = output;
            _logger.LogDebug(
                "Volume {Volume} not yet recognized by BitLocker (exit {ExitCode}), retrying…",
                volumeArg,
                exitCode);
            // Cancellation during the delay throws instead of returning false.
            await Task.Delay(ReadyPollIntervalMs, ct).ConfigureAwait(false);
        }

        _logger.LogWarning(
            "Volume {Volume} readiness check timed out after {TimeoutMs}ms. " +
            "Last manage-bde output: {Output}",
            volumeArg,
            ReadyTimeoutMs,
            lastOutput);
        return false;
    }

    private async Task<(int ExitCode, string Output)> TryEnableAsync(
        string volumeArg,
        string password,
        CancellationToken ct)
    {
        // Encrypts with XTS-AES 256 and only the space already in use, with the given string as
        // the recovery password protector.
        var result = await ProcessRunner.RunAsync(
            "manage-bde",
            [
                "-on", volumeArg,
                "-RecoveryPassword", password,
                "-EncryptionMethod", "xts_aes256",
                "-UsedSpaceOnly"
            ],
            _logger,
            ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// For example, "E" becomes "E:". A "\\?\Volume{...}\" path matches the prefix
    /// case-insensitively and is returned unchanged without letter validation.
    /// </summary>
    private static string ResolveVolumeArg(string volume)
    {
        if (volume.StartsWith(@"\\?\Volume", StringComparison.OrdinalIgnoreCase))
            return volume;
        ProcessRunner.ValidateVolumeLetter(volume);
        return volume + ":";
    }

    /// <summary>
    /// The text checks are ordinal, case-insensitive and only match English output. An exit code of
    /// zero short-circuits them.
    /// </summary>
    internal static bool IsEnableSuccess(string output, int exitCode)
    {
        return exitCode == 0
               || output.Contains("encryption is now in progress",
                   StringComparison.OrdinalIgnoreCase)
               || output.Contains("already fully encrypted",
                   StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsUnlockSuccess(string output, int exitCode)
    {
        return exitCode == 0
               || output.Contains("is now unlocked",
                   StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsLockSuccess(string output, int exitCode)
    {
        return exitCode == 0
               || output.Contains("is now locked",
                   StringComparison.OrdinalIgnoreCase);
    }
}
