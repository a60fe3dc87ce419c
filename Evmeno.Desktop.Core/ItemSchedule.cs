namespace Evmeno.Desktop.Core;

/// <summary>
/// A schedule on one blocked item: weekdays and an optional daily window.
///
/// A window may cross midnight (22:00–02:00); over midnight the window starts
/// on the chosen day.
/// </summary>
public sealed record ItemSchedule(
    int? DaysMask,        // ISO mask, bit 0 = Monday; null or 0 = every day
    int? WindowStartMin,  // minutes from local midnight
    int? WindowEndMin)    // same; start == end means all day
{
    /// <summary>
    /// Seven bits, Monday in bit 0 through Sunday in bit 6; any higher bits in a stored mask are
    /// ignored.
    /// </summary>
    private const int AllDays = 0b111_1111; // Mon..Sun
    private const int MinutesPerDay = 24 * 60;

    /// <summary>Normalises an editor's three nullable controls into a schedule,
    /// or null when they say nothing at all. All three null and "every day,
    /// all day" come out the same. The result is never IsEveryDayAllDay.</summary>
    public static ItemSchedule? Of(int? daysMask, int? windowStartMin, int? windowEndMin)
    {
        var schedule = new ItemSchedule(daysMask, windowStartMin, windowEndMin);
        // An unrestricted schedule comes back as null, so it is stored as no schedule at all.
        return schedule.IsEveryDayAllDay ? null : schedule;
    }

    /// <summary>True when every day is ticked and there is no window: the
    /// schedule restricts nothing.</summary>
    public bool IsEveryDayAllDay =>
        EffectiveDays == AllDays && !HasWindow;

    /// <summary>The day mask, with an absent (or empty) one read as every day.</summary>
    private int EffectiveDays => DaysMask is { } d && (d & AllDays) != 0 ? d & AllDays : AllDays;

    /// <summary>True only when both ends are in range and differ: start == end
    /// is all day, and an out-of-range window is treated as no window rather
    /// than clamped.</summary>
    private bool HasWindow =>
        WindowStartMin is { } s && WindowEndMin is { } e
        && s is >= 0 and < MinutesPerDay
        && e is >= 0 and < MinutesPerDay
        && s != e;

    /// <summary>Whether the item is blocked at this local time.
    ///
    /// When the window crosses midnight, the start is tagged to the day it
    /// begins, so hours past midnight belong to the evening just gone and are
    /// judged against that day.</summary>
    public bool IsOpen(DateTimeOffset local)
    {
        // DayOfWeek counts Sunday as 0; it becomes 7 so that Monday = 1 lines up with bit 0 of the
        // mask.
        var today = (int)local.DayOfWeek is 0 ? 7 : (int)local.DayOfWeek;
        var now = local.Hour * 60 + local.Minute;
        if (!HasWindow) return RunsOn(today);

        var start = WindowStartMin!.Value;
        var end = WindowEndMin!.Value;
        // The end is exclusive. For 22:00–02:00 (1320–120), 23:00 (1380) and 01:00 (60) are in and
        // 12:00 (720) is out.
        var inWindow = start < end ? now >= start && now < end : now >= start || now < end;
        if (!inWindow) return false;

        // Only the part after midnight moves back a day: at Monday 01:00 in a 22:00–02:00 window,
        // Sunday's tick decides.
        var overnight = start > end && now < end;
        var startDay = overnight ? today == 1 ? 7 : today - 1 : today;
        return RunsOn(startDay);
    }

    /// <summary>Whether an ISO-numbered weekday (1 = Monday) is ticked.</summary>
    public bool RunsOn(int isoDay) => (EffectiveDays & 1 << (isoDay - 1)) != 0;
}
