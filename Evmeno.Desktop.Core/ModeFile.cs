using System.Text;
using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>
/// Wire reader/writer for the enforcer's <c>modes.json</c>.
/// </summary>
/// <remarks>
/// <para>
/// Two rules carry everything else. The reader is <b>tolerant</b>: every key
/// is probed, a missing key takes its default, and one malformed element is
/// skipped rather than nulling the whole read. And the writer is
/// <b>canonical</b>: 2-space indent, the field order below, and no timestamp
/// of its own.
/// </para>
/// </remarks>
public static class ModeFile
{
    /// <summary>The file's name inside the app folder.</summary>
    public const string FileName = "modes.json";

    /// <summary>True when <paramref name="json"/> is empty or parses as an object.</summary>
    /// <remarks>
    /// An empty file is the quiet legitimate case - it is where an install begins.
    /// Anything else that fails to parse is a file someone, or something, has broken.
    /// </remarks>
    public static bool IsReadable(string json)
    {
        // Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(json))
        {
            return true;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Valid JSON whose root is an array or scalar still counts as unreadable.
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Parse the document; anything unreadable becomes <see cref="ModeState.Empty"/>.</summary>
    public static ModeState Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return ModeState.Empty;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            var modes = new List<ModeDef>();
            // A missing or non-array "modes" yields no modes, not a failed read.
            if (root.TryGetProperty("modes", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement element in array.EnumerateArray())
                {
                    // A malformed element is skipped alone; the rest of the list is kept.
                    ModeDef? def = ReadMode(element);
                    if (def is not null)
                    {
                        modes.Add(def);
                    }
                }
            }

            ModeSession? session = null;
            if (root.TryGetProperty("session", out JsonElement rec) && rec.ValueKind == JsonValueKind.Object)
            {
                string? modeId = Str(rec, "mode_id");
                long? started = Long(rec, "started_at_ms");
                long? ends = Long(rec, "ends_at_ms");
                // A session survives only with its mode id and both times present; a missing or
                // non-true "mandatory" reads as false rather than dropping the session.
                if (modeId is not null && started is { } startedMs && ends is { } endsMs)
                {
                    session = new ModeSession(modeId, startedMs, endsMs, Bool(rec, "mandatory"));
                }
            }

            return new ModeState(modes, session);
        }
        catch (JsonException)
        {
            return ModeState.Empty;
        }
    }

    /// <summary>
    /// Format a document in the canonical layout.
    /// </summary>
    /// <remarks>
    /// No <c>saved_at_ms</c>: the same state always formats to the same text.
    /// </remarks>
    public static string Format(ModeState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // Parse never reads this field.
            w.WriteNumber("version", 1);

            w.WriteStartArray("modes");
            foreach (ModeDef m in state.Modes)
            {
                w.WriteStartObject();
                w.WriteString("id", m.Id);
                w.WriteString("kind", KindWire(m.Kind));
                w.WriteString("name", m.Name);
                w.WriteString("icon", m.Icon);
                w.WriteStartArray("apps");
                foreach (string exe in m.Apps)
                {
                    w.WriteStringValue(exe);
                }
                w.WriteEndArray();
                WriteNullableInt(w, "window_start_min", m.WindowStartMin);
                WriteNullableInt(w, "window_end_min", m.WindowEndMin);
                w.WriteBoolean("mandatory", m.Mandatory);
                w.WriteBoolean("lifetime", m.Lifetime);
                if (m.LockedUntilMs is { } until)
                {
                    w.WriteNumber("locked_until_ms", until);
                }
                else
                {
                    // An explicit null rather than an absent key keeps every mode object with the
                    // same keys in the same order.
                    w.WriteNull("locked_until_ms");
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();

            if (state.Session is { } session)
            {
                w.WriteStartObject("session");
                w.WriteString("mode_id", session.ModeId);
                w.WriteNumber("started_at_ms", session.StartedAtMs);
                w.WriteNumber("ends_at_ms", session.EndsAtMs);
                w.WriteBoolean("mandatory", session.Mandatory);
                w.WriteEndObject();
            }
            else
            {
                // As with the mode fields, "session" is always present, as null when there is
                // none.
                w.WriteNull("session");
            }

            w.WriteEndObject();
        }
        // The writer's using block has closed by this point, so its buffered output is flushed
        // into the stream before ToArray copies it.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The wire word for a kind.</summary>
    public static string KindWire(ModeKind kind) => kind switch
    {
        ModeKind.Sleep => "sleep",
        ModeKind.Study => "study",
        _ => "custom",
    };

    /// <summary>The kind for a wire word, or null for one not written by this build.</summary>
    public static ModeKind? ParseKind(string? wire) => wire switch
    {
        "sleep" => ModeKind.Sleep,
        "study" => ModeKind.Study,
        "custom" => ModeKind.Custom,
        _ => null,
    };

    private static ModeDef? ReadMode(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string? id = Str(m, "id");
        // An unknown or missing kind word drops the whole mode, just as a missing id or name does.
        ModeKind? kind = ParseKind(Str(m, "kind"));
        string? name = Str(m, "name");
        if (id is null || kind is null || name is null)
        {
            return null;
        }

        var apps = new List<string>();
        if (m.TryGetProperty("apps", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement element in array.EnumerateArray())
            {
                // Non-string entries and empty strings are skipped, so a bad entry never drops the
                // mode.
                if (element.ValueKind == JsonValueKind.String && element.GetString() is { Length: > 0 } exe)
                {
                    apps.Add(exe);
                }
            }
        }

        // A missing icon falls back to "app"; the window, lock flags and lock time default to null
        // or false.
        return new ModeDef(
            id,
            kind.Value,
            name,
            Str(m, "icon") ?? "app",
            apps,
            Int(m, "window_start_min"),
            Int(m, "window_end_min"),
            Bool(m, "mandatory"),
            Bool(m, "lifetime"),
            Long(m, "locked_until_ms"));
    }

    private static void WriteNullableInt(Utf8JsonWriter w, string name, int? value)
    {
        if (value is { } v)
        {
            w.WriteNumber(name, v);
        }
        else
        {
            w.WriteNull(name);
        }
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? Long(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)
            ? n
            : null;

    /// <summary>
    /// A value that is fractional or outside int range, for example 1440.5 or 3000000000, reads as
    /// null, so that end of the window counts as unset.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n
            : null;

    /// <summary>
    /// Only the JSON literal true counts; "true" as a string, or 1, reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
}
