/*
 * Reads crash-reporting consent once, in the constructor, and serves it from memory afterwards.
 * SetEnabledAsync updates the cached value and rewrites the whole preferences file through
 * AppDataPaths.AtomicWriteAsync.
 */
using System.Text.Json;
using VallaDor.Desktop.Core.Interfaces;

namespace VallaDor.Desktop.Infrastructure.Storage;

/// <summary>
/// Persists crash-reporting consent to preferences.json in the given base directory.
/// Null means the user has not responded (first launch only).
/// </summary>
public sealed class CrashReportingConsent : ICrashReportingConsent
{
    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    private readonly string _filePath;
    private bool? _enabled;

    public CrashReportingConsent(string baseDir)
    {
        _filePath = Path.Combine(baseDir, "preferences.json");
        Load();
    }

    public bool HasResponded => _enabled.HasValue;
    /// <summary>
    /// An unanswered prompt reads as disabled.
    /// </summary>
    public bool IsEnabled => _enabled ?? false;

    public async Task SetEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        // The cached value changes before the write, so it holds for this instance even if the
        // write throws.
        _enabled = enabled;
        var dto = new PreferencesDto { CrashReportingEnabled = enabled };
        var json = JsonSerializer.Serialize(dto, JsonOptions);

        await AppDataPaths.AtomicWriteAsync(_filePath, json, ct).ConfigureAwait(false);
    }

    private void Load()
    {
        if (!File.Exists(_filePath))
        {
            _enabled = null;
            return;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var dto = JsonSerializer.Deserialize<PreferencesDto>(json);
            // A file containing only null leaves the value unset, while an object without the
            // property deserializes to false and counts as a response.
            if (dto is not null) _enabled = dto.CrashReportingEnabled;
        }
        catch (JsonException)
        {
            // A malformed or unreadable file counts as no response, so HasResponded is false.
            _enabled = null;
        }
        catch (IOException)
        {
            _enabled = null;
        }
    }

    private sealed class PreferencesDto
    {
        public bool CrashReportingEnabled { get; set; }
    }
}
