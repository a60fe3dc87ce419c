namespace Evmeno.Desktop.Core;

/// <summary>The outcome of an edit: the new state, or the reason there is none.</summary>
public sealed record ModeChange(ModeState State, ModeRefusal? Refusal) {
    public static ModeChange Ok(ModeState state) => new(state, null);
    /// <summary>
    /// State is null on a refusal, so callers must read Refusal before touching State.
    /// </summary>
    public static ModeChange No(ModeRefusal why) => new(null!, why);
}

/// <summary>
///   The mode rules the Options → Modes surface enforces (spec §3/§8). Pure
///   state-machine transition functions over <see cref="ModeState"/>, mirroring
///   modesState.js save() and <see cref="ModeLock"/>: (state, input, nowMs) →
///   new state or a refusal. The host asserts no passcode here; a removal that
///   needs one is the <c>withRemovalPassword</c> flag, already
///   proven by the caller (the DPAPI seal opens).
/// </summary>
public static class ModeRules {
    public const int MaxModes = 24;
    public const int MaxName = 24;
    public const int MaxApps = 50;
    public const int MaxSessionMinutes = 24 * 60;
    public const int MaxTermDays = 3650;
    private const long MsPerDay = 86_400_000;
    private const long MsPerMinute = 60_000;
    private const int MinutesPerDay = 1440;

    // The curated glyph set (sharedui modeIcon) — spec §2.
    public static readonly IReadOnlySet<string> Icons = new HashSet<string>(StringComparer.Ordinal)
        { "book", "moon", "clock", "home", "user", "globe", "shield", "app", "mosque", "car" };

    /// <summary>
    ///   Save the edited mode <paramref name="draft"/> (spec §8). Mirrors
    ///   modesState.js save(): refused when malformed, when the existing mode
    ///   is locked, or when a new one would go over the cap. A draft with no
    ///   window carries no commitment: no lock, and any mandatory/days the
    ///   caller sends is ignored.
    /// </summary>
    /// <param name="commitment">the term the person asked for (used when the draft has a window).</param>
    public static ModeChange Save(ModeState state, ModeDef draft, CommitmentInput commitment, long nowMs) {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(commitment);

        if (!IsWellFormed(draft)) return ModeChange.No(ModeRefusal.Invalid);

        var existed = state.Modes.FirstOrDefault(m => m.Id == draft.Id);
        // The order of refusals is fixed: malformed, then locked, then full, then a bad term.
        if (existed is not null && existed.IsLocked(nowMs)) return ModeChange.No(ModeRefusal.Locked);
        // The cap counts only new Ids, so editing an existing mode still works at 24 modes.
        if (existed is null && state.Modes.Count >= MaxModes) return ModeChange.No(ModeRefusal.Full);

        var term = TermFor(draft.HasWindow, commitment, nowMs);
        if (term is null) return ModeChange.No(ModeRefusal.Invalid);

        // Id, Icon, Kind and the window pass through unchanged. Apps are canonicalised, blanks
        // dropped, and case-insensitive duplicates keep their first spelling.
        var saved = draft with
        {
            Name = draft.Name.Trim(),
            Apps = draft.Apps.Select(ModeApps.Canonical).Where(a => a.Length > 0)
                             .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Mandatory = term.Value.Mandatory,
            Lifetime = term.Value.Lifetime,
            LockedUntilMs = term.Value.LockUntil,
        };

        // An edit keeps the mode's place in the list and a new mode goes last. The resolver's ties
        // fall back to this order.
        var modes = existed is null
            ? state.Modes.Append(saved).ToList()
            : state.Modes.Select(m => m.Id == saved.Id ? saved : m).ToList();

        return ModeChange.Ok(state with { Modes = modes });
    }

    /// <summary>
    ///   Delete a mode (spec §2/§3). Mirrors modesState.js canDelete: refused
    ///   while its lifetime term is still running; if it's the session's mode,
    ///   the session ends with it.
    /// </summary>
    public static ModeChange Delete(ModeState state, string id, long nowMs) {
        ArgumentNullException.ThrowIfNull(state);

        var mode = state.Modes.FirstOrDefault(m => m.Id == id);
        if (mode is null) return ModeChange.No(ModeRefusal.Unknown);
        if (mode.IsLocked(nowMs)) return ModeChange.No(ModeRefusal.Locked);

        // A cleanup meant to leave nothing running must not be able to abandon
        // what is: while a required session runs, its mode is not removable by
        // any path. The transition, not the caller, holds the line.
        if (state.Session is { } own && own.ModeId == id && own.IsOpen(nowMs) && own.Mandatory)
            return ModeChange.No(ModeRefusal.Locked);

        // Any other session of this mode ends with it, whether voluntary or already expired.
        // Sessions of other modes are kept.
        var session = state.Session is not null && state.Session.ModeId == id ? null : state.Session;

        return ModeChange.Ok(new ModeState(state.Modes.Where(m => m.Id != id).ToList(), session));
    }

    // ── sessions ──────────────────────────────────────────────────────────────

    /// <summary>
    ///   The session "Use X for" asks for: <paramref name="minutes"/> of mode
    ///   <paramref name="id"/> from <paramref name="nowMs"/>. Refused when the
    ///   length is out of range, when that mode no longer exists (the extension
    ///   reported before we heard back) or when one is already in force — a new
    ///   mode never overwrites a session without showing what it replaces, and
    ///   this surface promises it refuses rather than guessing. Mirrors
    ///   modes.js applySession().
    /// </summary>
    public static ModeChange Start(ModeState state, string id, int minutes, bool mandatory, long nowMs) {
        ArgumentNullException.ThrowIfNull(state);

        // Length must be 1 to 1440 minutes, at most one day.
        if (minutes < 1 || minutes > MaxSessionMinutes) return ModeChange.No(ModeRefusal.Invalid);
        if (!state.Modes.Any(m => m.Id == id)) return ModeChange.No(ModeRefusal.Unknown);
        // An expired session does not block and is simply replaced.
        if (state.Session is { } busy && busy.IsOpen(nowMs)) return ModeChange.No(ModeRefusal.Busy);

        // Example: 90 minutes ends 5,400,000 ms after nowMs. MsPerMinute is long, so the product
        // is computed in long.
        var session = new ModeSession(id, nowMs, nowMs + minutes * MsPerMinute, mandatory);

        return ModeChange.Ok(state with { Session = session });
    }

    /// <summary>
    ///   The way out of a running session. No running session is the goal
    ///   already met, so it succeeds, clearing any expired session. A required
    ///   session asks
    ///   for the removal password (the caller proved it — the DPAPI seal opens);
    ///   without it the transition refuses and the session stays. A voluntary
    ///   session goes straight. Mirrors modes.js endSession().
    /// </summary>
    public static ModeChange Stop(ModeState state, long nowMs, bool withRemovalPassword) {
        ArgumentNullException.ThrowIfNull(state);

        var session = state.Session;

        // Even when nothing runs, any stale expired session is dropped, so the state after Ok
        // never holds one.
        if (session is null || !session.IsOpen(nowMs)) return ModeChange.Ok(state with { Session = null });
        if (session.Mandatory && !withRemovalPassword) return ModeChange.No(ModeRefusal.Locked);

        return ModeChange.Ok(state with { Session = null });
    }

    // ── validation (modesState.js isWellFormed) ───────────────────────────────

    private static bool IsWellFormed(ModeDef m) {
        if (string.IsNullOrWhiteSpace(m.Id) || m.Id.Length > 64) return false;

        var name = m.Name?.Trim() ?? "";
        if (name.Length == 0 || name.Length > MaxName) return false;
        if (!Icons.Contains(m.Icon)) return false;
        if (m.Apps.Count > MaxApps) return false;
        // Window bounds come in pairs: both set or neither.
        if ((m.WindowStartMin is null) != (m.WindowEndMin is null)) return false;
        if (m.WindowStartMin is { } s && (s < 0 || s >= MinutesPerDay)) return false;
        if (m.WindowEndMin is { } e && (e < 0 || e >= MinutesPerDay)) return false;
        // Equal bounds are refused because IsInWindow treats them as no window at all.
        if (m.HasWindow && m.WindowStartMin == m.WindowEndMin) return false;
        // Only sleep may list no apps, since it blocks everything anyway.
        if (m.Kind != ModeKind.Sleep && m.Apps.Count == 0) return false;

        return true;
    }

    /// <summary>
    ///   The commitment the person asked for, as the state machine stores it:
    ///   (Mandatory, Lifetime, LockedUntilMs). No window, or no mandatory
    ///   request, carries no commitment at all. A mandatory term that is not
    ///   lifetime needs between 1 and <see cref="MaxTermDays"/> days.
    ///   null term = invalid input.
    /// </summary>
    private static (bool Mandatory, bool Lifetime, long? LockUntil)? TermFor(bool hasWindow, CommitmentInput c, long nowMs) {
        // Without a window the request is dropped, not refused, even if mandatory was asked.
        if (!hasWindow || !c.Mandatory) return (false, false, null);
        if (c.Lifetime) return (true, true, null);
        if (c.Days < 1 || c.Days > MaxTermDays) return null;

        // Example: 7 days locks until nowMs + 604,800,000. Even 3650 days fits easily in a long.
        return (true, false, nowMs + c.Days * MsPerDay);
    }
}
