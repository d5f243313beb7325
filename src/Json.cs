using System.Text.Json;

namespace FenriVia;

/// <summary>The one set of JSON options the whole app writes and reads with.</summary>
/// <remarks>MCP clients expect camelCase (<c>inputSchema</c>, <c>isError</c>, <c>mimeType</c>), and the settings file is
/// written with <see cref="Indented"/> and read back with <see cref="Options"/>, so both must name members alike.</remarks>
public static class Json
{
    /// <summary>The web defaults: camelCase names, case-insensitive reading.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The same options, written indented for a person to read.</summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}
