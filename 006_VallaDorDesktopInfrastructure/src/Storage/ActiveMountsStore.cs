/*
 * Keeps the map of mounted disks (string keys to string values) as indented JSON encrypted through
 * ISecureStorage under state.dat, and converts the older plain-JSON file when state is loaded.
 * SaveAsync and LoadAsync catch and log every exception, so callers see either a quiet no-op or an
 * empty map; DeleteAsync and ExistsAsync let storage exceptions through. LoadAsync always runs the
 * legacy migration before reading, so migrated state is returned by that same call.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VallaDor.Desktop.Core.Constants;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Infrastructure.Storage;

public sealed class ActiveMountsStore : IActiveMountsStore
{
    private const string FileName = "state.dat";
    private const string LegacyFileName = "active-mounts.json";

    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<ActiveMountsStore> _logger;

    public ActiveMountsStore(ISecureStorage secureStorage, ILogger<ActiveMountsStore> logger)
    {
        _secureStorage = secureStorage;
        _logger = logger;
    }

    public async Task SaveAsync(IReadOnlyDictionary<string, string> mountedDiskIds, CancellationToken ct = default)
    {
        try
        {
            // An empty map deletes the stored file instead of writing "{}", so ExistsAsync reports
            // false afterwards.
            if (mountedDiskIds.Count == 0)
            {
                await DeleteAsync(ct).ConfigureAwait(false);
                return;
            }

            var json = JsonSerializer.Serialize(mountedDiskIds, JsonDefaults.Indented);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _secureStorage.WriteAsync(FileName, bytes, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save mount state");
        }
    }

    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(CancellationToken ct = default)
    {
        try
        {
            await MigrateLegacyFileAsync(ct).ConfigureAwait(false);

            var bytes = await _secureStorage.ReadAsync(FileName, ct).ConfigureAwait(false);
            // No stored file means no known mounts.
            if (bytes is null) return new Dictionary<string, string>();

            var json = Encoding.UTF8.GetString(bytes);
            // The decrypted bytes are wiped as soon as they have been decoded into the string.
            SecureMemory.Zero(bytes);
            // A stored JSON literal null deserializes to null and also becomes an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load mount state");
            return new Dictionary<string, string>();
        }
    }

    public async Task DeleteAsync(CancellationToken ct = default)
    {
        await _secureStorage.DeleteAsync(FileName, ct).ConfigureAwait(false);
    }

    public async Task<bool> ExistsAsync(CancellationToken ct = default)
    {
        return await _secureStorage.ExistsAsync(FileName, ct).ConfigureAwait(false);
    }

    private async Task MigrateLegacyFileAsync(CancellationToken ct)
    {
        var legacyPath = AppDataPaths.GetFilePath(LegacyFileName);
        if (!File.Exists(legacyPath))
            return;

        try
        {
            var json = await File.ReadAllTextAsync(legacyPath, ct).ConfigureAwait(false);
            var bytes = Encoding.UTF8.GetBytes(json);
            // The old text is stored as-is without parsing, so malformed content only shows up
            // later as a logged load failure.
            await _secureStorage.WriteAsync(FileName, bytes, ct).ConfigureAwait(false);
            // The legacy file is deleted only after the encrypted write succeeds; if reading or
            // writing fails it stays, and migration is tried again on the next load.
            File.Delete(legacyPath);
            _logger.LogInformation("Migrated legacy active-mounts.json to encrypted state.dat");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to migrate legacy mount state file");
        }
    }
}
