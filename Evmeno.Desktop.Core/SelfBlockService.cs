namespace Evmeno.Desktop.Core;

/// <summary>
/// Operations over a <see cref="SelfBlockStore"/>: the backing of the CLI's
/// <c>block</c> command and, through it, any console's. It returns plain DTOs
/// holding the wire <c>BlockAddFailure</c> reason; the caller turns that into
/// its own text or HTTP status.
/// </summary>
public sealed class SelfBlockService
{
    private readonly SelfBlockStore _store;
    private readonly Func<long> _now;
    private readonly Func<string> _newId;

    public SelfBlockService(SelfBlockStore store, Func<long>? now = null, Func<string>? newId = null)
    {
        _store = store;
        // Times are Unix milliseconds in UTC, the same unit the store's clock and item CreatedAt
        // use.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    public BlockSet Get() => _store.Load();

    /// <summary>
    /// The same App twin folding the Mac applies to its blocking feed on load
    /// (<see cref="BlockMirror.FoldSiteTwins"/>, shared by both platforms).
    /// </summary>
    public BlockSet View()
    {
        var set = _store.Load();
        var folded = BlockMirror.FoldSiteTwins(set.Sites);
        // Sites is refilled in place rather than replaced, so the returned set keeps the list
        // instance Load produced.
        set.Sites.Clear();
        set.Sites.AddRange(folded);
        return set;
    }

    public BlockAddResult Add(BlockInput input, CommitmentInput? commitment)
    {
        ArgumentNullException.ThrowIfNull(input);
        var set = _store.Load();
        // Validation runs against the section as stored. Its failure reason goes back to the
        // caller unchanged.
        var (valid, value, match, failure) = SelfBlocks.CheckInput(input, set[input.Section]);
        if (!valid) return BlockAddResult.Refuse(failure);

        var now = _now();
        // The commitment is resolved before anything is written. If it cannot be turned into a
        // lock, the add is refused as Invalid and the files stay as they were.
        if (!SelfBlocks.TryToCommitment(commitment, now, out var c)) return BlockAddResult.Refuse(BlockAddFailure.Invalid);

        // Any commitment makes the item mandatory. DailyMinutes is kept only for TimeLimits, and an
        // Extensions item never keeps a schedule.
        var item = new BlockItem(
            _newId(),
            value,
            c is not null,
            c?.Lifetime ?? false,
            c?.Until,
            now,
            match,
            input.Section == BlockSection.TimeLimits ? input.DailyMinutes : null,
            input.Section == BlockSection.Extensions ? null : input.Schedule);
        var updated = SelfBlocks.WithAdded(input.Section, set[input.Section], item);
        // The section list is cleared and refilled in place so that Save splits the same set it
        // loaded.
        set[input.Section].Clear();
        set[input.Section].AddRange(updated);
        return _store.Save(set) ? BlockAddResult.Accept() : BlockAddResult.Refuse(BlockAddFailure.Io);
    }

    /// <summary>
    /// Section <c>export</c>: plain value strings, one per line, OS order. null
    /// for an empty section (no valid empty document).
    /// </summary>
    public IReadOnlyList<string>? Export(BlockSection section)
    {
        var items = View()[section];
        // An empty section gives null, not an empty list. Values come from View, so folded twins
        // appear once.
        return items.Count == 0 ? null : items.Select(i => i.Value).ToList();
    }

    /// <summary>
    /// Adds each plain value not already present in that section, as one atomic
    /// document, under the shared add checks. A blank or value-less line is
    /// skipped; an invalid one fails the whole document with
    /// <see cref="BlockAddFailure.Invalid"/> and writes nothing.
    /// </summary>
    public BlockImportResult Import(BlockSection section, IReadOnlyList<string> values, CommitmentInput? commitment)
    {
        ArgumentNullException.ThrowIfNull(values);
        var now = _now();
        if (!SelfBlocks.TryToCommitment(commitment, now, out var c)) return BlockImportResult.Fail(BlockAddFailure.Invalid);

        var set = _store.Load();
        // This copy grows with each accepted line, so a value repeated inside the document is
        // added only once.
        var existing = new List<BlockItem>(set[section]);
        var added = new List<BlockItem>();
        foreach (var raw in values)
        {
            var (valid, value, match, failure) = SelfBlocks.CheckInput(
                new BlockInput(section, raw, AppMatch.Process, c is not null, c?.Lifetime ?? false,
                    c is null ? 0 : commitment!.Days), existing);
            if (!valid)
            {
                // Only Invalid aborts the whole import. Any other refusal just skips that
                // line.
                if (failure == BlockAddFailure.Invalid)
                    return BlockImportResult.Fail(BlockAddFailure.Invalid);
                continue;
            }
            var key = SelfBlocks.Key(section, match, value);
            if (existing.Any(i => SelfBlocks.Key(section, i.Match, i.Value) == key)) continue;
            var item = new BlockItem(
                _newId(), value, c is not null, c?.Lifetime ?? false, c?.Until, now, match,
                null, null);
            added.Add(item);
            existing.Add(item);
        }
        // If the document adds nothing, for example because every value is already present, it
        // also fails as Invalid and nothing is written.
        if (added.Count == 0) return BlockImportResult.Fail(BlockAddFailure.Invalid);
        // Only what the original OS did not already hold.
        set[section].AddRange(added);
        return _store.Save(set) ? BlockImportResult.Accept() : BlockImportResult.Fail(BlockAddFailure.Io);
    }

    public bool Delete(BlockSection section, string id)
    {
        // An empty or null id can never match an item.
        if (string.IsNullOrEmpty(id)) return false;
        var set = _store.Load();
        var items = set[section];
        var item = items.FirstOrDefault(i => i.Id == id);
        if (item is null) return false;
        // The same deletion unit the Mac blocking feed names and the console
        // shows (docs/apis/block-site.md §View): one App, or one host family.
        var key = SelfBlocks.Key(section, item.Match, item.Value);
        var now = _now();
        var group = items.Where(i => SelfBlocks.Key(section, i.Match, i.Value) == key).ToList();
        // Currently locked if any member in the unit still is.
        if (group.Any(i => SelfBlocks.Locked(i, now))) return false;
        var remaining = items.Where(i => !group.Contains(i)).ToList();
        set[section].Clear();
        set[section].AddRange(remaining);
        return _store.Save(set);
    }
}
