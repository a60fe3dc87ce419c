#pragma warning disable S2589 // Needed: nullable-annotated properties read on values assigned elsewhere.

namespace Evmeno.Desktop.Core;

/// <summary>
/// Self-imposed restrictions: checking what a user types, keying and joining entries, and
/// splitting blocks from their commitments and merging them back.
/// </summary>
public static class SelfBlocks
{
    public const long MsPerDay = 86_400_000;

    // A promise is a number of days, from one day up.
    public const int MinCommitmentDays = 1;
    public const int MaxCommitmentDays = 999_999;

    /// <summary>Whether this commitment is mandatory and either for life or still in the future.</summary>
    public static bool CommitmentActive(Commitment? c, long now)
        => c is { Mandatory: true } && (c.Lifetime || c.Until is { } until && until > now);

    /// <summary>Whether this block can currently be removed by asking for it.</summary>
    public static bool Locked(BlockItem item, long now)
        => item.Mandatory && (item.Lifetime || item.Until is { } until && until > now);

    /// <summary>
    /// How an entry is recognised when writing: the rule that decides whether one typed again is
    /// new. An app block and a folder block with the same words are still two separate blocks, so
    /// the match mode is part of the identity.
    /// </summary>
    public static string Key(AppMatch match, string value) => BlockWire.Wire(match) + '\0' + value.Trim().ToLowerInvariant();

    /// <summary>
    /// The identity rule for one section: every section keys on value and match, and websites
    /// first bring the value to its canonical address, because the same site has more than one
    /// spelling.
    /// </summary>
    public static string Key(BlockSection section, AppMatch match, string value)
        => section == BlockSection.Sites
            ? Key(match, SiteAddress.Canonical(value))
            : Key(match, value);

    /// <summary>
    /// Two entries for the same thing, one kept as one. The later deadline is the one that applies,
    /// and mandatory is sticky, so nothing here can end a commitment early.
    /// </summary>
    public static BlockItem Join(BlockItem a, BlockItem b)
    {
        // Lifetime from either side wins, and then no date is kept.
        bool lifetime = a.Lifetime || b.Lifetime;
        // With two dates the later one is kept, for example 5 and 9 give 9. With one date that
        // date is kept, and with none the result is null.
        long? until = lifetime
            ? null
            : a.Until is { } u && b.Until is { } v ? Math.Max(u, v) : (a.Until ?? b.Until);
        // Id, value, match, limits and schedule come from a. Only the commitment fields and the
        // earliest CreatedAt are combined.
        return a with
        {
            Mandatory = a.Mandatory || b.Mandatory,
            Lifetime = lifetime,
            Until = until,
            CreatedAt = Math.Min(a.CreatedAt, b.CreatedAt),
        };
    }

    /// <summary>
    /// Rewrites merged blocks as the stored split: each block on its own as a record, with its
    /// commitment in the sibling table keyed by id. Only a mandatory block that is for life or
    /// has a date goes in the table.
    /// </summary>
    public static (Dictionary<BlockSection, List<StoredBlock>> Items, Dictionary<string, Commitment> Commitments) Split(
        BlockSet set)
    {
        Dictionary<BlockSection, List<StoredBlock>> items = [];
        // Ids are compared exactly, case included.
        Dictionary<string, Commitment> commitments = new(StringComparer.Ordinal);
        // Every section gets a list, even when it is empty.
        foreach ( BlockSection section in BlockWire.Sections )
        {
            List<StoredBlock> stored = [];
            foreach ( BlockItem item in set[section] )
            {
                // A mandatory block with neither lifetime nor a date gets no row, so it reads as
                // not mandatory after Merge.
                if ( item.Mandatory && ( item.Lifetime || item.Until is not null ) )
                    commitments[item.Id] = new Commitment(true, item.Lifetime, item.Until);
                stored.Add(new StoredBlock(item.Id, item.Value, item.CreatedAt, item.Match, item.DailyMinutes, item.Schedule));
            }
            items[section] = stored;
        }
        return (items, commitments);
    }

    /// <summary>
    /// The in-memory merge: items and commitments back into one set, with each block's active
    /// flag, lifetime and remaining date read from whether its commitment is still active.
    /// A block with no commitment row gets none, so it reads as not mandatory.
    /// </summary>
    public static BlockSet Merge(
        IReadOnlyDictionary<BlockSection, List<StoredBlock>> items,
        IReadOnlyDictionary<string, Commitment> commitments,
        long now)
    {
        // A section missing from items stays empty.
        BlockSet set = new();
        foreach ( BlockSection section in BlockWire.Sections )
            if ( items.TryGetValue(section, out List<StoredBlock>? stored) )
                foreach ( StoredBlock block in stored )
                {
                    // With no row the commitment stays null and is treated as inactive.
                    commitments.TryGetValue(block.Id, out Commitment? commitment);
                    // An expired commitment loads as not mandatory with no date, so the old
                    // deadline is dropped and is not written again by Split.
                    bool active = CommitmentActive(commitment, now);
                    set[section].Add(new BlockItem(
                        block.Id, block.Value,
                        active, active && commitment?.Lifetime == true,
                        active ? commitment?.Until : null,
                        block.CreatedAt, block.Match,
                        block.DailyMinutes, block.Schedule));
                }
        return set;
    }

    /// <summary>
    /// The commitment one add-block input creates, or none. A number of days outside the allowed
    /// range is refused rather than treated as "no commitment".
    /// </summary>
    public static bool TryToCommitment(CommitmentInput? input, long now, out Commitment? commitment)
    {
        commitment = null;
        // A null or non-mandatory input succeeds with no commitment.
        if ( input is not { Mandatory: true } ) return true;
        if ( input.Lifetime )
        {
            commitment = new Commitment(true, true, null);
            return true;
        }
        // Days range from 1 to 999,999. Days are never clamped, so a value out of range fails the
        // whole add.
        if ( input.Days is < MinCommitmentDays or > MaxCommitmentDays ) return false;
        // For example, 3 days gives now + 259,200,000. The product is in long, so the maximum
        // fits.
        commitment = new Commitment(true, false, now + input.Days * MsPerDay);
        return true;
    }

    /// <summary>
    /// Whether one typed entry is an addition rather than a rejection, and what it is recorded as.
    /// </summary>
    public static (bool Added, string Value, AppMatch Match, BlockAddFailure Failure) CheckInput(
        BlockInput input, IReadOnlyList<BlockItem> existing)
    {
        string value = input.Value?.Trim() ?? "";
        // A null value is treated as empty and rejected as Invalid.
        if ( value.Length == 0 ) return Rejected(BlockAddFailure.Invalid);

        // A quoted folder or path is the same one as the bare text.
        if ( input.Section is BlockSection.Folders or BlockSection.Paths )
        {
            value = StripSurroundingQuotes(value);
            // The text "\"\"" strips to empty and is rejected.
            if ( value.Length == 0 ) return Rejected(BlockAddFailure.Invalid);
        }
        else if ( ( input.Section is BlockSection.Apps or BlockSection.TimeLimits ) && input.Match == AppMatch.Process )
        {
            value = TimeLimitValue(value);
            if ( value.Length == 0 ) return Rejected(BlockAddFailure.Invalid);
        }
        else if ( input.Section == BlockSection.Sites )
        {
            value = SiteAddress.Canonical(value);
            if ( value.Length == 0 ) return Rejected(BlockAddFailure.Invalid);
        }

        // The length limit applies to the normalised value: the canonical address, the full path
        // or the unquoted text.
        int limit = input.Section == BlockSection.Sites ? 255 : 512;
        if ( value.Length > limit ) return Rejected(BlockAddFailure.Invalid);
        if ( input.Section == BlockSection.Folders && !BlockSafety.IsSafeToLockFolder(value) ) return Rejected(BlockAddFailure.Unsafe);
        if ( input.Section == BlockSection.Paths && !BlockSafety.IsSafePathTarget(value) ) return Rejected(BlockAddFailure.Unsafe);
        if ( input.Section == BlockSection.Extensions && !BlockSafety.IsValidExtensionId(value) ) return Rejected(BlockAddFailure.Invalid);
        if ( input.Section == BlockSection.TimeLimits && !BlockSafety.IsValidDailyMinutes(input.DailyMinutes) )
            return Rejected(BlockAddFailure.Invalid);
        // Only the two sections that take a match mode.
        AppMatch match = input.Section is BlockSection.Apps or BlockSection.TimeLimits ? input.Match : AppMatch.Process;
        if ( !BlockSafety.IsSpecificAppToken(value, match) ) return Rejected(BlockAddFailure.Broad);

        // An entry that is already there is an update, and is not counted against the cap.
        string key = Key(input.Section, match, value);
        // The same section key is used, so another spelling of a website counts as an update.
        bool updating = existing.Any(i => Key(input.Section, i.Match, i.Value) == key);
        int cap = BlockSafety.SectionCap(input.Section);
        // At the cap only new entries are refused. An update of an existing one still passes.
        if ( !updating && existing.Count >= cap ) return Rejected(BlockAddFailure.Full);

        return (true, value, match, BlockAddFailure.Invalid);
    }

    /// <summary>The same entry joined with the one already there rather than a second row.</summary>
    public static List<BlockItem> WithAdded(IReadOnlyList<BlockItem> current, BlockItem fresh) =>
        WithAdded(BlockSection.Apps, current, fresh);

    public static List<BlockItem> WithAdded(BlockSection section, IReadOnlyList<BlockItem> current, BlockItem fresh)
    {
        string key = Key(section, fresh.Match, fresh.Value);
        // A matching entry is joined in place and keeps its position. Every row matching the key
        // is joined.
        List<BlockItem> updated = current.Select(i => Key(section, i.Match, i.Value) == key ? Join(i, fresh) : i)
            .ToList();
        // Fresh goes at the end only when nothing matched.
        if ( !updated.Any(i => Key(section, i.Match, i.Value) == key) ) updated.Add(fresh);
        return updated;
    }

    /// <summary>
    /// A process name as typed, or a path brought to its full Windows form. Empty when it is
    /// neither a valid name nor a valid path.
    /// </summary>
    private static string TimeLimitValue(string raw)
    {
        string cleaned = TimeLimitTarget.Clean(raw);
        // A value that is not a path is kept as typed if it is a valid name, and otherwise becomes
        // empty.
        if ( !TimeLimitTarget.IsPath(cleaned) ) return TimeLimitTarget.IsValidName(cleaned) ? cleaned : "";

        // Variables are expanded before validation, so the check sees the real path.
        string expanded = Environment.ExpandEnvironmentVariables(cleaned);
        if ( !TimeLimitTarget.IsValidPath(expanded) ) return "";
        try
        {
            // GetFullPath resolves relative segments against the current directory, so two
            // spellings of one path end up equal.
            return Path.GetFullPath(TimeLimitTarget.ToWindowsPath(expanded));
        }
        catch ( Exception e ) when ( e is ArgumentException or NotSupportedException or IOException )
        {
            // A path that cannot be resolved becomes empty and is rejected as Invalid.
            return "";
        }
    }

    /// <summary>
    /// Strips one layer of quotes that surround the whole text. Requires an opening and a closing
    /// quote, so a bare <c>"</c> is left as it is.
    /// </summary>
    public static string StripSurroundingQuotes(string value)
    {
        string text = value.Trim();
        // Only one layer is stripped, and the inside is trimmed: "\"  x  \"" gives "x". A lone
        // quote is shorter than 2 and is kept as it is.
        return text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1].Trim() : text;
    }

    internal static (bool Added, string Value, AppMatch Match, BlockAddFailure Failure) Rejected(BlockAddFailure f)
        => (false, "", AppMatch.Process, f);
}
