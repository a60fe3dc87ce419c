namespace Evmeno.Desktop.Core;

/// <summary>One configured mode, as the enforcer reads it from <c>modes.json</c>.</summary>
/// <param name="Id">Stable id, so stats and sessions survive renames.</param>
/// <param name="Kind">Which kind of mode this is.</param>
/// <param name="Name">Display name.</param>
/// <param name="Icon">Icon key.</param>
/// <param name="Apps"><c>.exe</c> names the mode allows.</param>
/// <param name="WindowStartMin">Minutes past midnight a scheduled window opens, or null.</param>
/// <param name="WindowEndMin">Minutes past midnight a scheduled window closes, or null.</param>
/// <param name="Mandatory">Lifetime lock, or a window that cannot be walked away from.</param>
/// <param name="Lifetime">Held until unset rather than on the clock.</param>
/// <param name="LockedUntilMs">Block-until time for a mandatory lock that is not lifetime, or null.</param>
public sealed record ModeDef(
    string Id,
    ModeKind Kind,
    string Name,
    string Icon,
    IReadOnlyList<string> Apps,
    int? WindowStartMin,
    int? WindowEndMin,
    bool Mandatory,
    bool Lifetime,
    long? LockedUntilMs)
{
    /// <summary>True when a scheduled window is configured.</summary>
    public bool HasWindow => WindowStartMin is not null && WindowEndMin is not null;

    /// <summary>
    /// True when this mode's lock is in force at <paramref name="nowMs"/>.
    /// </summary>
    /// <remarks>
    /// Only a <b>mandatory</b> lock can hold: a free window never locked anything. A lifetime lock
    /// holds until unset with no moment attached; otherwise the lock holds until
    /// <see cref="LockedUntilMs"/>.
    /// </remarks>
    public bool IsLocked(long nowMs)
        => Mandatory && (Lifetime || LockedUntilMs is { } until && until > nowMs);
}

/// <summary>A live timed session - <c>null</c> in its absence.</summary>
/// <param name="ModeId">The mode that started it.</param>
/// <param name="StartedAtMs">Local-epoch millis at start.</param>
/// <param name="EndsAtMs">When it ends on its own, in the same clock.</param>
/// <param name="Mandatory">Others may not cut it short.</param>
public sealed record ModeSession(
    string ModeId,
    long StartedAtMs,
    long EndsAtMs,
    bool Mandatory)
{
    /// <summary>True while <paramref name="nowMs"/> is before the end.</summary>
    public bool IsOpen(long nowMs) => nowMs < EndsAtMs;
}

/// <summary>
/// The effective allow-set the watchdog enforces - the resolved output of
/// <see cref="ModeState"/>.
/// </summary>
/// <remarks>
/// It deliberately does not know what a sleep or study mode <i>is</i>: a custom
/// mode and the bedtime fallback are the same thing to the watchdog, which is
/// what makes one enforcement loop sufficient.
/// </remarks>
/// <param name="Kind">Why the set is what it is.</param>
/// <param name="AllowedApps"><c>.exe</c> names that may run and take focus, compared case-insensitively in Off.</param>
/// <param name="ModeId">The deciding mode's id, or null in Off.</param>
/// <param name="Label">Display label, or null.</param>
/// <param name="EndsAtMs">Local-epoch millis at which a timed session ends, else null.</param>
public sealed record ActiveMode(
    ActiveKind Kind,
    IReadOnlySet<string> AllowedApps,
    string? ModeId,
    string? Label,
    long? EndsAtMs)
{
    /// <summary>Nothing engaged; everything runs as normal.</summary>
    public static ActiveMode Off { get; } =
        new(ActiveKind.None, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, null, null);
}

/// <summary>
/// The mode set and the running session, as the enforcer holds them.
/// </summary>
/// <param name="Modes">Every configured mode, Sleep and Study included.</param>
/// <param name="Session">The running timed session, or null.</param>
public sealed record ModeState(IReadOnlyList<ModeDef> Modes, ModeSession? Session)
{
    /// <summary>No modes at all and no session: a fresh install.</summary>
    public static ModeState Empty { get; } = new(Array.Empty<ModeDef>(), null);
}
