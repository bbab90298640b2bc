using System.Text.Json;

namespace VallaDor.Desktop.Core.Constants;

/// <summary>
/// Shared serializer settings: camelCase names on the wire, indented output for local files.
/// </summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions CamelCase = new(JsonSerializerDefaults.Web);

    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
