using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>
/// The holds a typed excuse can open: per-program holds, a screen-time hold
/// and a lock hold, each running until a moment in milliseconds, kept as JSON
/// in a state file.
/// </summary>
public sealed record KeywordHolds(
    IReadOnlyList<KeywordHolds.App> Apps,
    long ScreenUntilMs,
    long LockUntilMs)
{
    /// <summary>
    /// Zero means no hold, and Live writes 0 for any screen or lock hold that has lapsed.
    /// </summary>
    public static readonly KeywordHolds None = new([], 0, 0);

    public const string FileName = "keyword_holds.json";

    /// The longest any hold runs — one day.
    public const long MaxHoldMs = 24L * 60 * 60 * 1000;

    /// <summary>The state held at this moment: anything spent has lapsed, and
    /// nothing holds past the cap.</summary>
    public KeywordHolds Live(long nowMs)
    {
        // Nothing holds past one day from now. A stored hold three days out reads as now +
        // 86,400,000 ms.
        var cap = nowMs + MaxHoldMs;
        return new KeywordHolds(
            Apps.Where(a => a.UntilMs > nowMs).Select(a => a with { UntilMs = Math.Min(a.UntilMs, cap) }).ToList(),
            ScreenUntilMs > nowMs ? Math.Min(ScreenUntilMs, cap) : 0,
            LockUntilMs > nowMs ? Math.Min(LockUntilMs, cap) : 0);
    }

    public KeywordHolds WithApp(string exe, long untilMs)
    {
        // Exe names match case-insensitively, so at most one entry per program is left after this.
        var apps = Apps.Where(a => !a.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase)).ToList();

        // Asking again while one still stands keeps whichever hold runs longer.
        var already = Apps.FirstOrDefault(a => a.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))?.UntilMs ?? 0;
        apps.Add(new App(exe, Math.Max(already, untilMs)));
        return this with { Apps = apps };
    }

    public sealed record App(string Exe, long UntilMs);

    public string Write()
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, flushing it, before the stream's bytes are read.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteStartArray("apps");
            foreach (var a in Apps)
            {
                w.WriteStartObject();
                w.WriteString("exe", a.Exe);
                w.WriteNumber("until_ms", a.UntilMs);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteNumber("screen_until_ms", ScreenUntilMs);
            w.WriteNumber("lock_until_ms", LockUntilMs);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    public static KeywordHolds Parse(string? json)
    {
        // Missing, blank, non-object or malformed JSON all read as no holds rather than failing.
        if (string.IsNullOrWhiteSpace(json)) return None;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return None;

            var apps = new List<App>();
            if (doc.RootElement.TryGetProperty("apps", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var exe = ProgramLock.Str(e, "exe");
                    // Entries without an exe name are dropped. Expiry and the cap are left to
                    // Live.
                    if (exe is { Length: > 0 }) apps.Add(new App(exe, ProgramLock.Long(e, "until_ms")));
                }

            return new KeywordHolds(apps, ProgramLock.Long(doc.RootElement, "screen_until_ms"), ProgramLock.Long(doc.RootElement, "lock_until_ms"));
        }
        catch (JsonException)
        {
            return None;
        }
    }
}
