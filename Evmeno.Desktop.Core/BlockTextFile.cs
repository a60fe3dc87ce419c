namespace Evmeno.Desktop.Core;

/// <summary>A section exported as plain text: one value a line.</summary>
public static class BlockTextFile
{
    public static string ExportFileName(BlockSection section) => $"evmeno-{BlockWire.Wire(section)}.txt";

    /// <summary>Each value on its own line, CRLF, ending in a line break.</summary>
    public static string FormatExport(IEnumerable<string> values) => string.Concat(values.Select(v => v + "\r\n"));

    /// <summary>
    /// The values of a text file, in order: lines split at CRLF, LF or CR, a leading byte-order
    /// mark dropped, each trimmed and blank ones skipped. Null when no value is left.
    /// </summary>
    public static IReadOnlyList<string>? ParseImport(string text)
    {
        var values = text.TrimStart('\uFEFF')
            .Split(["\r\n", "\n", "\r"], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return values.Length == 0 ? null : values;
    }
}
