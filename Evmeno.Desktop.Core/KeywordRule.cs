using System.Text;
using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>One teacher keyword rule, decoded from the Store.</summary>
public sealed record KeywordRule(
    string Id,
    IReadOnlyList<string> Words,
    KeywordScope Scope,
    string Target,
    bool ReadTitle,
    bool ReadContent,
    KeywordAction Action,
    int Minutes,
    /// <summary>Teacher-mandatory: the client may not remove it early.</summary>
    bool Mandatory = false,
    /// <summary>Held until the Lifetime role is revoked.</summary>
    bool Lifetime = false,
    /// <summary>Whole days the mandatory rule stays.</summary>
    int Days = 0,
    /// <summary>When the teacher made it locally (Unix ms, trusted clock).</summary>
    long MadeMs = 0,
    /// <summary>The promise end, stamped by the service.</summary>
    long UntilMs = 0,
    /// <summary>The made time of the copy the promise was stamped for.</summary>
    long PromiseMadeMs = 0)
{
    /// <summary>True while the responsibility still stands.</summary>
    public bool Promised(long nowMs) => UntilMs > nowMs;

    /// <summary>
    /// Same match and action, ignoring the id and the promise fields.
    /// </summary>
    public bool SameRuleAs(KeywordRule other) =>
        Words.SequenceEqual(other.Words) && Scope == other.Scope
            && Target == other.Target && ReadTitle == other.ReadTitle
            && ReadContent == other.ReadContent && Action == other.Action
            && Minutes == other.Minutes;
}

/// <summary>
/// The teacher's rule set, carried one way through one file.
///
/// The web app writes the set into the cloud store. The service is the only
/// process that may write under <c>C:\ProgramData\Evmeno</c>, so it reads the
/// store and writes the file. The desktop and the child client read the file,
/// and the desktop may write a request back for the service to copy.
/// </summary>
public static class KeywordRules
{
    /// <summary>What the requesting process writes under its own profile.</summary>
    public const string RequestFileName = "keyword_rules_request.json";

    /// <summary>What the service copies under <c>C:\ProgramData\Evmeno</c>.</summary>
    public const string AcceptedFileName = "keyword-rules.json";

    /// <summary>A school plan is small; anything past this is not a plan.</summary>
    public const int MaxRules = 200;

    /// <summary>Terms per rule, so one rule cannot hide what the others do.</summary>
    public const int MaxWordsPerRule = 500;

    /// <summary>Long enough for the longest word in the catalogue, nowhere near a term list.</summary>
    public const int MaxWordLength = 100;

    /// <summary>A process name, a path, or a window-title fragment.</summary>
    public const int MaxTargetLength = 512;

    /// <summary>
    /// The longest single keyword punishment: a day.
    /// </summary>
    public const int MaxMinutes = 1440;

    /// <summary>This action blocks or locks for a time, so it carries minutes.</summary>
    public static bool HasMinutes(KeywordAction action) => action
        is KeywordAction.BlockApp or KeywordAction.BlockScreen
        or KeywordAction.LockPc;

    /// <summary>
    /// A rule is acted on only when it is complete: a name to tell the child, a
    /// target for an action that needs one, and at least one place to read.
    /// </summary>
    public static bool IsValid(KeywordRule rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Id) || rule.Id.Length > 64)
            return false;
        // Between 1 and MaxWordsPerRule terms.
        if (rule.Words.Count == 0 || rule.Words.Count > MaxWordsPerRule)
            return false;
        // Fewer than two characters after normalisation: one letter is a prefix
        // of a great many Arabic words. The client's matcher refuses the same.
        if (rule.Words.Any(w => KeywordMatcher.Normalise(w).Trim().Length < KeywordMatcher.MinLength
                                || w.Length > MaxWordLength))
            return false;
        // A rule that reads nothing could never fire.
        if (!rule.ReadTitle && !rule.ReadContent)
            return false;
        // Pc and Screen scopes may leave Target empty. App and Window cannot.
        if (rule.Scope is KeywordScope.App or KeywordScope.Window
            && string.IsNullOrWhiteSpace(rule.Target))
            return false;
        // Longer than this fits no process name, path or title fragment.
        if (rule.Target.Length > MaxTargetLength)
            return false;
        // Minutes are checked only for timed actions. For CloseWindow and CloseApp they are
        // ignored.
        if (HasMinutes(rule.Action) && rule.Minutes is < 1 or > MaxMinutes)
            return false;
        // A mandatory rule the teacher did not say how long to hold is no
        // promise at all.
        if (rule.Mandatory && !rule.Lifetime && rule.Days is < 1 or > 999_999)
            return false;
        return true;
    }

    /// <summary>
    /// What to record when the service reads the store.
    ///
    /// Nothing in the request is evidence of intent: a rule under a mandatory
    /// default can simply be submitted again as not-mandatory. The one input the
    /// writer cannot forge is <paramref name="nowMs"/>. A rule the teacher may
    /// not remove stays in force until the later of the promises for the same
    /// rule is due. Adding a mandatory rule with a longer promise extends the one
    /// that is held; removing a mandatory rule early, or shortening it, does not
    /// shorten anything - the submitted copy is simply not applied until the
    /// promise is due, at which point it is.
    /// </summary>
    public static IReadOnlyList<KeywordRule> Accept(
        IReadOnlyList<KeywordRule> current,
        IReadOnlyList<KeywordRule> requested,
        long nowMs,
        out int refused)
    {
        refused = 0;
        // Ids in current must be unique, or ToDictionary throws.
        var held = current.ToDictionary(r => r.Id, StringComparer.Ordinal);
        var accepted = new List<KeywordRule>();
        // The first request entry for an id wins. Later duplicates are dropped and are not counted
        // as refused.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var asked in requested)
        {
            // One rule per id, and the cap holds.
            if (!seen.Add(asked.Id))
                continue;
            // was is null for an id the service has never held.
            held.TryGetValue(asked.Id, out var was);

            // An identical resubmission is not refused here. It goes through Stamp, which keeps
            // the existing promise end.
            if (was is not null && was.Promised(nowMs) && !was.SameRuleAs(asked))
            {
                // The rule the child already has, kept until the promise is due.
                refused++;
                accepted.Add(was);
                continue;
            }
            // Validity is checked only after the promise check, so a held promised rule is kept
            // even when the new copy is also invalid.
            if (!IsValid(asked))
            {
                refused++;
                // A rule the teacher had is not lost to one bad send.
                if (was is not null)
                    accepted.Add(was);
                continue;
            }
            accepted.Add(Stamp(asked, was, nowMs));
        }

        // Held rules the request left out are held, not removed. An attacker
        // with only this write cannot delete a protection by sending a request
        // that omits it; a teacher wanting one gone ends its promise first.
        foreach (var was in current)
            if (!seen.Contains(was.Id) && was.Promised(nowMs))
            {
                refused++;
                accepted.Add(was);
            }

        // Order is requested ids in request order, then held promised rules the request left out.
        // The cap keeps every rule held under a running promise, then the first of the rest that fit.
        bool Holds(KeywordRule rule) => held.TryGetValue(rule.Id, out var was) && was.Promised(nowMs);
        int room = MaxRules - accepted.Count(Holds);
        return accepted.Where(rule => Holds(rule) || room-- > 0).ToList();
    }

    /// <summary>
    /// 24 × 60 × 60 × 1000.
    /// </summary>
    private const long MsPerDay = 86_400_000;

    private static KeywordRule Stamp(KeywordRule asked, KeywordRule? held, long nowMs)
    {
        // An expired promise counts as no prior end (0), so it cannot keep a rule alive.
        var prior = held is not null && held.Promised(nowMs) ? held.UntilMs : 0;
        var heldMade = held?.PromiseMadeMs ?? 0;
        // A mandatory copy is a new claim only when its MadeMs differs from the one already
        // stamped. Resending the same copy does not restart the clock. Example: made 1000, stamped
        // with PromiseMadeMs 1000 and 3 days. A resend two days later keeps UntilMs, not now + 3
        // days.
        var mandatory = asked.Mandatory && asked.MadeMs != heldMade;
        // A non-mandatory or repeated copy claims 0, so UntilMs stays at prior. Days beyond what
        // fits saturate at long.MaxValue instead of overflowing. Example: Days 7 at nowMs N gives
        // N + 604_800_000.
        var claim = !mandatory ? 0 : asked.Lifetime ? long.MaxValue
            : asked.Days > (long.MaxValue - nowMs) / MsPerDay ? long.MaxValue
            : nowMs + asked.Days * MsPerDay;
        // Kept as the teacher made it, but a promise is never shortened or removed.
        return asked with
        {
            UntilMs = Math.Max(prior, claim),
            PromiseMadeMs = mandatory ? asked.MadeMs : heldMade,
        };
    }

    /// <summary>The file the service copies under <c>C:\ProgramData\Evmeno</c>.</summary>
    public static string Write(IReadOnlyList<KeywordRule> rules)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteStartArray("rules");
            foreach (var rule in rules)
            {
                w.WriteStartObject();
                // Property names must match the keys ParseRule reads.
                w.WriteString("id", rule.Id);
                w.WriteStartArray("words");
                foreach (var word in rule.Words)
                    w.WriteStringValue(word);
                w.WriteEndArray();
                w.WriteString("scope", ScopeName(rule.Scope));
                w.WriteString("target", rule.Target);
                w.WriteBoolean("read_title", rule.ReadTitle);
                w.WriteBoolean("read_content", rule.ReadContent);
                w.WriteString("action", ActionName(rule.Action));
                w.WriteNumber("minutes", rule.Minutes);
                w.WriteBoolean("mandatory", rule.Mandatory);
                w.WriteBoolean("lifetime", rule.Lifetime);
                w.WriteNumber("days", rule.Days);
                w.WriteNumber("made_ms", rule.MadeMs);
                w.WriteNumber("until_ms", rule.UntilMs);
                w.WriteNumber("promise_made_ms", rule.PromiseMadeMs);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Null for anything that is not the shape <see cref="Write"/> produces. The
    /// state file is readable by the signed-in account, so nothing in it is trusted.
    /// </summary>
    public static IReadOnlyList<KeywordRule>? Parse(string json)
    {
        // Blank input gives null. A well-formed {"rules":[]} gives an empty list instead.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("rules", out var rules)
                || rules.ValueKind != JsonValueKind.Array)
                return null;

            var parsed = new List<KeywordRule>();
            // One malformed item is skipped rather than failing the whole file. Parse does not
            // call IsValid; Accept does.
            foreach (var item in rules.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                var rule = ParseRule(item);
                if (rule is not null)
                    parsed.Add(rule);
                // The cap counts kept rules only, so skipped items do not use it up.
                if (parsed.Count >= MaxRules)
                    break;
            }
            return parsed;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static KeywordRule? ParseRule(JsonElement o)
    {
        var id = ProgramLock.Str(o, "id");
        // Only id, scope and action are required. A rule missing any of them is skipped.
        if (id is null
            || !TryScope(ProgramLock.Str(o, "scope"), out var scope)
            || !TryAction(ProgramLock.Str(o, "action"), out var action))
            return null;

        var words = new List<string>();
        // Words are trimmed, and blank or non-string entries are dropped. A rule can therefore
        // come back with no words, which IsValid then rejects.
        if (o.TryGetProperty("words", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var w in list.EnumerateArray())
                if (w.ValueKind == JsonValueKind.String
                    && w.GetString() is { } word
                    && word.Trim().Length > 0)
                    words.Add(word.Trim());

        return new KeywordRule(
            id,
            words,
            scope,
            ProgramLock.Str(o, "target") ?? "",
            ProgramLock.Bool(o, "read_title"),
            ProgramLock.Bool(o, "read_content"),
            action,
            ProgramLock.Int(o, "minutes", 0),
            ProgramLock.Bool(o, "mandatory"),
            ProgramLock.Bool(o, "lifetime"),
            ProgramLock.Int(o, "days", 0),
            ProgramLock.Long(o, "made_ms"),
            ProgramLock.Long(o, "until_ms"),
            ProgramLock.Long(o, "promise_made_ms"));
    }

    /// <summary>
    /// Any value not listed is written as "window". ActionName likewise falls back to "lock_pc".
    /// </summary>
    public static string ScopeName(KeywordScope scope) => scope switch
    {
        KeywordScope.Pc => "pc",
        KeywordScope.Screen => "screen",
        KeywordScope.App => "app",
        _ => "window",
    };

    /// <summary>
    /// On false, the out value is only a placeholder and must not be used.
    /// </summary>
    public static bool TryScope(string? name, out KeywordScope scope)
    {
        switch (name)
        {
            case "pc": scope = KeywordScope.Pc; return true;
            case "screen": scope = KeywordScope.Screen; return true;
            case "app": scope = KeywordScope.App; return true;
            case "window": scope = KeywordScope.Window; return true;
            default: scope = KeywordScope.Pc; return false;
        }
    }

    public static string ActionName(KeywordAction action) => action switch
    {
        KeywordAction.CloseWindow => "close_window",
        KeywordAction.CloseApp => "close_app",
        KeywordAction.BlockApp => "block_app",
        KeywordAction.BlockScreen => "block_screen",
        _ => "lock_pc",
    };

    public static bool TryAction(string? name, out KeywordAction action)
    {
        switch (name)
        {
            case "close_window": action = KeywordAction.CloseWindow; return true;
            case "close_app": action = KeywordAction.CloseApp; return true;
            case "block_app": action = KeywordAction.BlockApp; return true;
            case "block_screen": action = KeywordAction.BlockScreen; return true;
            case "lock_pc": action = KeywordAction.LockPc; return true;
            default: action = KeywordAction.CloseWindow; return false;
        }
    }
}
