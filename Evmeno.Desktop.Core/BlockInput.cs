namespace Evmeno.Desktop.Core;

/// <summary>One commitment as the surface composed it.</summary>
public sealed record BlockInput(BlockSection Section, string Value, AppMatch Match,
    bool Mandatory, bool Lifetime, int Days, int? DailyMinutes = null,
    ItemSchedule? Schedule = null);
