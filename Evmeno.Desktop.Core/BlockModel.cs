namespace Evmeno.Desktop.Core;

/// <summary>One blocked item as the surfaces see it: the stored block merged with its
/// commitment. <paramref name="Until"/> is the end of a dated commitment, in Unix ms.</summary>
public sealed record BlockItem(string Id, string Value, bool Mandatory, bool Lifetime, long? Until,
    long CreatedAt, AppMatch Match, int? DailyMinutes = null, ItemSchedule? Schedule = null);

/// <summary>Every section's items. The indexer hands out the section's own list, so a caller
/// that clears and refills it changes the set.</summary>
public sealed class BlockSet
{
    public List<BlockItem> Sites { get; init; } = [];
    public List<BlockItem> Apps { get; init; } = [];
    public List<BlockItem> Folders { get; init; } = [];
    public List<BlockItem> Paths { get; init; } = [];
    public List<BlockItem> Extensions { get; init; } = [];
    public List<BlockItem> TimeLimits { get; init; } = [];

    public List<BlockItem> this[BlockSection section] => section switch
    {
        BlockSection.Sites => Sites,
        BlockSection.Apps => Apps,
        BlockSection.Folders => Folders,
        BlockSection.Paths => Paths,
        BlockSection.Extensions => Extensions,
        BlockSection.TimeLimits => TimeLimits,
        _ => throw new ArgumentOutOfRangeException(nameof(section)),
    };
}

/// <summary>A block's commitment as stored beside it, keyed by the block's id.</summary>
public sealed record Commitment(bool Mandatory, bool Lifetime, long? Until);

/// <summary>Outcome of adding one block.</summary>
public sealed record BlockAddResult(bool Ok, BlockAddFailure? Failure)
{
    public static BlockAddResult Accept() => new(true, null);
    public static BlockAddResult Refuse(BlockAddFailure failure) => new(false, failure);
}

/// <summary>Outcome of importing a document of blocks.</summary>
public sealed record BlockImportResult(bool Ok, BlockAddFailure? Failure)
{
    public static BlockImportResult Accept() => new(true, null);
    public static BlockImportResult Fail(BlockAddFailure failure) => new(false, failure);
}

/// <summary>One local block as the wire's generic row.</summary>
public sealed record MirrorItem(string Id, BlockSection Section, string Value, AppMatch Match, long CreatedAt,
    bool Promised, bool Lifetime, int? TermDays, int? DailyMinutes, ItemSchedule? Schedule);

/// <summary>One block row restored from the wire.</summary>
public sealed record RemoteBlock(string Id, BlockSection Section, string Value, AppMatch Match, bool Mandatory,
    bool Lifetime, long? UntilMs, long CreatedAtMs, int? DailyMinutes, ItemSchedule? Schedule);

/// <summary>What a restore made of the local set, and how many rows went each way.</summary>
public sealed record RestoreMerge(BlockSet Blocks, int Added, int Strengthened, int Dropped, int DroppedBlocked);
