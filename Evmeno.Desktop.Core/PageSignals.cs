using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>
/// The signals the page sends over its web message channel.
/// </summary>
public static class PageSignals
{
    /// <summary>The property the page reports its first paint on.</summary>
    public const string FirstPaintProperty = "__evmenoPainted";

    /// <summary>Whether <paramref name="messageJson"/> is the first-paint report.</summary>
    public static bool IsFirstPaint(string messageJson)
    {
        if (string.IsNullOrEmpty(messageJson))
        {
            return false;
        }
        try
        {
            // Disposing the document releases its pooled buffers.
            using var doc = JsonDocument.Parse(messageJson);
            // Only an object whose property is the JSON literal true counts. "true" as a string, 1
            // or an array root do not.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(FirstPaintProperty, out var v)
                   && v.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
