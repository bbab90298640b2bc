using System.Runtime.Versioning;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;
using VallaDor.Desktop.Infrastructure.Common;

namespace VallaDor.Desktop.Infrastructure.Platform.MacOS;

/// <summary>
/// macOS Keychain-backed secure storage: one generic-password item per file name, written and read
/// through the `security` tool. The data is stored Base64-encoded and goes to the tool on standard
/// input, never in its arguments.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class KeychainSecureStorage : ISecureStorage
{
    private const string Service = "VallaDor.Desktop";

    public async Task WriteAsync(string fileName, byte[] data, CancellationToken ct = default)
    {
        using var secret = SensitiveString.FromString(Convert.ToBase64String(data));
        // -U updates an existing item; -w last, with no value, makes the tool read the secret.
        var (exit, output) = await ProcessRunner.RunWithStdinAsync("security",
            ["add-generic-password", "-U", "-s", Service, "-a", fileName, "-w"], secret, ct: ct).ConfigureAwait(false);
        if (exit != 0)
            throw new IOException($"Keychain write failed for {fileName}: {output}");
    }

    public async Task<byte[]?> ReadAsync(string fileName, CancellationToken ct = default)
    {
        var (exit, output) = await ProcessRunner.RunAsync("security",
            ["find-generic-password", "-s", Service, "-a", fileName, "-w"], ct: ct).ConfigureAwait(false);
        if (exit != 0)
            return null;
        return Convert.FromBase64String(output.Trim());
    }

    public async Task DeleteAsync(string fileName, CancellationToken ct = default)
    {
        await ProcessRunner.RunAsync("security",
            ["delete-generic-password", "-s", Service, "-a", fileName], ct: ct).ConfigureAwait(false);
    }

    public async Task<bool> ExistsAsync(string fileName, CancellationToken ct = default)
    {
        var (exit, _) = await ProcessRunner.RunAsync("security",
            ["find-generic-password", "-s", Service, "-a", fileName], ct: ct).ConfigureAwait(false);
        return exit == 0;
    }
}
