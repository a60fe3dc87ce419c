namespace Evmeno.Desktop.Core;

/// <summary>Time + manual session → the single <see cref="ActiveMode"/> in force.</summary>
/// <remarks>
///   The pure mirror of <c>resolve()</c> in extension/modes.js. Pure by design:
///   clock and session arrive as arguments so the decision is testable without
///   a scheduler, the same seam the tracker and the locker already use.
/// </remarks>
public static class ModeResolver {
    private const int MinutesPerDay = 1440;
    private const long   MsPerMinute = 60 * 1000;

    /// <summary>
    /// Resolve the mode in force at <paramref name="now"/>.
    ///
    /// Every scheduled window in force and an open manual session all count;
    /// a sleep among them wins, otherwise the focus sets are intersected.
    /// </summary>
    public static ActiveMode Resolve(ModeState state, DateTimeOffset now) {
        ArgumentNullException.ThrowIfNull(state);
        var nowMs = now.ToUnixTimeMilliseconds();
        // The minute of day comes from the offset carried by now, so windows are read in that
        // offset's local time.
        var minute = now.Hour * 60 + now.Minute;

        // Mode Ids must be unique: ToDictionary throws on a duplicate key.
        var byId = state.Modes.ToDictionary(m => m.Id, StringComparer.Ordinal);

        // Every mode in force, with what it brings and what it costs.
        var applies = new List<(ModeDef Mode, long EndsAt, long StartedAt)>();

        foreach (var m in state.Modes) {
            if (!m.HasWindow) continue;
            if (!IsInWindow(minute, m.WindowStartMin!.Value, m.WindowEndMin!.Value)) continue;

            // Example: window 1320 to 360 (22:00 to 06:00) at minute 1410 (23:30) gives toEnd 390
            // and elapsed 90.
            var toEnd   = MinutesUntil(minute, m.WindowEndMin!.Value);
            var elapsed = MinutesUntil(m.WindowStartMin.Value, minute);
            // Whole minutes only: the window is a clock of minutes, so the
            // instant the window ends has to come out the same every time.
            var atMs = nowMs - now.Second * 1000L - now.Millisecond;

            // A window's StartedAt is its start today or, past midnight, yesterday. That is what
            // the sleep and naming tie-breaks below compare.
            applies.Add((m, atMs + toEnd * MsPerMinute, atMs - elapsed * MsPerMinute));
        }

        // A session whose mode is gone from Modes is ignored, not an error.
        if (state.Session is { } session && session.IsOpen(nowMs) && byId.TryGetValue(session.ModeId, out var sessionMode))
            applies.Add((sessionMode, session.EndsAtMs, session.StartedAtMs));

        if (applies.Count == 0) return ActiveMode.Off;

        var sleeping = applies.Where(o => o.Mode.Kind == ModeKind.Sleep).ToList();

        if (sleeping.Count > 0) {
            // Sleep never narrows: it blocks everything, so the surviving apps
            // cannot matter. What decides is its name, and the latest-started
            // of them — a sleep entered by hand over a scheduled one is the one
            // the person feels.
            var winner = sleeping.OrderByDescending(o => o.StartedAt).First().Mode;

            return new ActiveMode(
                ActiveKind.Sleep,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                winner.Id,
                winner.Name,
                sleeping.Max(o => o.EndsAt));
        }

        // Focus narrows: only what every set in force allows survives (the
        // result may be empty — nothing shared means everything is stopped).
        // The name comes from the latest-started of them.
        IEnumerable<string>? shared = null;

        foreach (var o in applies) {
            var allowed = o.Mode.Apps.Select(ModeApps.Canonical);
            shared = shared is null ? allowed : shared.Intersect(allowed, StringComparer.OrdinalIgnoreCase);
        }

        // OrderByDescending is stable, so on equal StartedAt the earlier entry wins: windows in
        // Modes order, then the session.
        var named = applies.OrderByDescending(o => o.StartedAt).First().Mode;

        return new ActiveMode(
            ActiveKind.Focus,
            new HashSet<string>(shared ?? [], StringComparer.OrdinalIgnoreCase),
            named.Id,
            named.Name,
            applies.Max(o => o.EndsAt));
    }

    /// <summary>How an app is written into it: exe stripped, no case, no path.</summary>
    public static string Normalize(string app) {
        // Example: "C:\Tools\Code.EXE " becomes "code". Only one trailing ".exe" is stripped.
        var name = Path.GetFileName(app.Trim());

        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];

        return name.ToLowerInvariant();
    }

    /// <summary>Is this minute of day inside [start, end)? A window whose start lies after its end wraps midnight.</summary>
    public static bool IsInWindow(int minute, int start, int end) {
        // An empty window is no window.
        if (start == end) return false;

        // Example with start 1320 and end 360: minute 30 is inside, minute 720 is not.
        return start < end ? minute >= start && minute < end : minute >= start || minute < end;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so the second pass maps -1050 to 390. The result is always 0
    /// to 1439, and 0 when from equals to.
    /// </summary>
    private static int MinutesUntil(int from, int to) =>
        ((to - from) % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
}
