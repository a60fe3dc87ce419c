using System.Text;
using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>
/// The time lock on removing a command.
///
/// The wait is measured from when Evmeno first saw the command on the machine, never from when
/// someone asked Evmeno to remove it. A command first seen after the lock was switched on is held
/// until the wait has passed since that first sight, and with a wait of 0 it is held for good.
///
/// The request and the lock are two separate files: the request is what the user asks for, and
/// the accepted state is the only one that decides anything.
/// </summary>
public static class ProgramLock
{
    /// <summary>What the user asks for.</summary>
    public const string RequestFileName = "program_lock_request.json";

    /// <summary>The lock itself, and the only file that decides anything.</summary>
    public const string AcceptedFileName = "program-lock.json";

    /// <summary>End of the timeline. Every promise deadline is clamped to this rather than overflowing.</summary>
    public const long Forever = long.MaxValue;

    private const long MsPerHour = 3_600_000;
    private const long MsPerDay = 86_400_000;

    /// <summary>1 day, 3 days, 1 week, 1 month, forever.</summary>
    public static readonly IReadOnlyList<int> Waits = [24, 72, 168, 720, 0];

    /// <summary>Whether the lock still holds a command first seen at <paramref name="firstSeenMs"/>.</summary>
    public static bool Holds(State state, long firstSeenMs, long nowMs)
    {
        // Only a command first seen strictly after the lock went on is held. One seen at or before
        // OnSinceMs is never held, and nothing is held while the lock is off.
        if (!state.On || firstSeenMs <= state.OnSinceMs) return false;
        // A wait of 0 is forever, so a new command stays held however much time passes.
        if (state.WaitHours == 0) return true;
        // For example, with a 24-hour wait and a first sight at 1,000, the command is held while
        // now < 86,401,000. SafeAdd keeps a huge first sight from wrapping negative and releasing
        // the command.
        return nowMs < SafeAdd(firstSeenMs, state.WaitHours * MsPerHour);
    }

    public static bool IsValidWait(int hours) => Waits.Contains(hours);

    /// <param name="refused">Whether the request was turning something off while a promise was in force.</param>
    public static State Accept(State current, Request request, long nowMs, out bool refused)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(request);
        refused = false;

        // A bad wait, or a dated promise outside 1 to 999,999 days, leaves the state unchanged and
        // reports refused. Days are only checked when mandatory and not lifetime.
        if (!IsValidWait(request.WaitHours)
            || request.Mandatory && !request.Lifetime && (request.Days < 1 || request.Days > 999_999))
        {
            refused = true;
            return current;
        }

        // While a promise runs, switching off or moving to a shorter wait is refused. Switching on
        // or lengthening is still accepted.
        if (current.On && (!request.On || IsShorter(request.WaitHours, current.WaitHours))
            && current.Promised(nowMs))
        {
            refused = true;
            return current;
        }

        // A promise counts only when MadeMs differs from the one recorded, so reading the same
        // request file again never pushes the deadline on.
        bool fresh = request.On && request.Mandatory && request.MadeMs != current.PromiseMadeMs;
        // The multiplication is in long, so 999,999 days fits. For example, 7 days from now gives
        // now + 604,800,000.
        long promise = !fresh ? 0 : (request.Lifetime ? Forever : SafeAdd(nowMs, request.Days * MsPerDay));
        // The deadline only moves later. A running promise survives a shorter new one, and an
        // expired one falls to 0.
        long until = Math.Max(current.Promised(nowMs) ? current.UntilMs : 0, promise);

        // OnSinceMs is kept while the lock stays on, so re-accepting never changes which commands
        // count as new. Switching on from off starts at now, and off stores 0.
        long since = !request.On ? 0 : current.On ? current.OnSinceMs : nowMs;
        long made = fresh ? request.MadeMs : current.PromiseMadeMs;
        return new State(request.On, request.WaitHours, since, until, made);
    }

    public static bool IsShorter(int hours, int than)
    {
        // Forever (0) is longer than any other wait and never shorter than one.
        if (than == 0) return hours != 0;
        if (hours == 0) return false;
        return hours < than;
    }

    /// <summary>
    /// Every caller here passes a non-negative b. The sum is clamped to Forever instead of
    /// overflowing.
    /// </summary>
    private static long SafeAdd(long a, long b) => a > Forever - b ? Forever : a + b;

    public static string WriteRequest(Request r) => Write(w =>
    {
        w.WriteBoolean("on", r.On);
        w.WriteNumber("wait_hours", r.WaitHours);
        w.WriteBoolean("mandatory", r.Mandatory);
        w.WriteBoolean("lifetime", r.Lifetime);
        w.WriteNumber("days", r.Days);
        w.WriteNumber("made_ms", r.MadeMs);
    });

    /// <summary>
    /// A missing or mis-typed wait_hours reads as 24, which is a valid wait. A missing flag reads
    /// as false.
    /// </summary>
    public static Request? ParseRequest(string json) => Read(json, root => new Request(
        On: Bool(root, "on"),
        WaitHours: Int(root, "wait_hours", 24),
        Mandatory: Bool(root, "mandatory"),
        Lifetime: Bool(root, "lifetime"),
        Days: Int(root, "days", 0),
        MadeMs: Long(root, "made_ms")));

    public static string WriteState(State s) => Write(w =>
    {
        w.WriteBoolean("on", s.On);
        w.WriteNumber("wait_hours", s.WaitHours);
        w.WriteNumber("on_since_ms", s.OnSinceMs);
        w.WriteNumber("until_ms", s.UntilMs);
        w.WriteNumber("promise_made_ms", s.PromiseMadeMs);
    });

    public static State? ParseState(string json) => Read(json, root => new State(
        On: Bool(root, "on"),
        WaitHours: Int(root, "wait_hours", 24),
        OnSinceMs: Long(root, "on_since_ms"),
        UntilMs: Long(root, "until_ms"),
        PromiseMadeMs: Long(root, "promise_made_ms")));

    internal static string Write(Action<Utf8JsonWriter> body)
    {
        using MemoryStream buffer = new();
        using ( Utf8JsonWriter w = new(buffer, new JsonWriterOptions { Indented = false }) )
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    // A well-formed object with fields of the wrong types is still read: Bool, Int and Long
    // tolerate mis-typed values and return their fallback.
    internal static T? Read<T>(string json, Func<JsonElement, T> map) where T : class
    {
        // Blank text, malformed JSON or a non-object root all give null instead of throwing.
        if ( string.IsNullOrWhiteSpace(json) ) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object ? map(document.RootElement) : null;
        }
        catch ( JsonException ) { return null; }
    }

    internal static bool Bool(JsonElement o, string name)
        => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A fractional number or one beyond int range also gives the fallback.
    /// </summary>
    internal static int Int(JsonElement o, string name, int fallback)
        => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)
            ? n : fallback;

    internal static long Long(JsonElement o, string name)
        => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)
            ? n : 0;

    internal static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public sealed record Request(bool On, int WaitHours, bool Mandatory, bool Lifetime, int Days, long MadeMs = 0);

    public sealed record State(bool On, int WaitHours, long OnSinceMs, long UntilMs, long PromiseMadeMs = 0)
    {
        public static readonly State Off = new(false, 24, 0, 0);

        /// <summary>
        /// The deadline is exclusive: at nowMs == UntilMs the promise has ended.
        /// </summary>
        public bool Promised(long nowMs) => UntilMs > nowMs;
    }
}
