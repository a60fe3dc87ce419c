namespace Evmeno.Desktop.Core;

/// <summary>
/// Which items a kid's set holds right now: items whose schedule does not
/// apply at the moment are dropped from the set.
/// </summary>
public static class BlockSetSchedules
{
    /// <summary>Every enforced kind follows its own schedule, days and window.
    /// The time limit on a device is the one that is not: it counts minutes by
    /// the calendar day, so only its days are consulted.</summary>
    public static BlockSet InForce(this BlockSet set, DateTimeOffset local)
    {
        // Monday = 1 through Sunday = 7, as RunsOn expects.
        var isoDay = (int)local.DayOfWeek is 0 ? 7 : (int)local.DayOfWeek;
        // An item with no schedule always stays in the set.
        bool Open(BlockItem item, bool daysOnly = false) =>
            item.Schedule is not { } s || (daysOnly ? s.RunsOn(isoDay) : s.IsOpen(local));

        // Builds a new set with fresh lists; the lists of the set passed in are not changed.
        return new BlockSet
        {
            Sites      = set.Sites.Where(i => Open(i)).ToList(),
            Apps       = set.Apps.Where(i => Open(i)).ToList(),
            Folders    = set.Folders.Where(i => Open(i)).ToList(),
            Paths      = set.Paths.Where(i => Open(i)).ToList(),
            Extensions = set.Extensions.Where(i => Open(i)).ToList(),
            TimeLimits = set.TimeLimits.Where(i => Open(i, daysOnly: true)).ToList(),
        };
    }
}
