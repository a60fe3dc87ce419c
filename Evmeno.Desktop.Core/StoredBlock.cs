namespace Evmeno.Desktop.Core;

/// <summary>One blocked item, unframed: the match is part of what is blocked,
/// not a formatting side-channel.</summary>
public sealed record StoredBlock(string Id, string Value, long CreatedAt,
    AppMatch Match, int? DailyMinutes = null, ItemSchedule? Schedule = null);
