/*
 * Exercises the self-block service, its on-disk store and the mirror helpers through their public
 * calls only. Each test gets a fresh temp folder from the base class. A service built on that
 * folder saves through a store, and a second service on the same folder reads the saved state
 * back, which shows what was persisted. Cases cover canonical sites, commitments that block
 * deletion, export and import, refusal rules, the per-section cap, wire conversion, merging of
 * restored rows and fingerprints.
 */
namespace Evmeno.Desktop.Core.Tests;

public sealed class SelfBlockTests : TempFolder
{
    /// <summary>
    /// Each call builds a new service and store over the same folder, so a second call sees only
    /// what an earlier one saved to disk.
    /// </summary>
    private SelfBlockService Service() => new(new SelfBlockStore(Folder));

    /// <summary>
    /// A plain entry with both flags off and a zero count; tests change the count with a
    /// with-expression.
    /// </summary>
    private static BlockInput Input(BlockSection section, string value) =>
        new(section, value, AppMatch.Process, false, false, 0);

    [Fact]
    public void AddedSiteIsCanonicalOnceAndReadsBackFromDisk()
    {
        var service = Service();
        Assert.True(service.Add(Input(BlockSection.Sites, "https://WWW.Example.com/"), null).Ok);
        // A repeated add still reports Ok, but only one item is kept, stored lower-case without
        // scheme, www prefix or trailing slash.
        Assert.True(service.Add(Input(BlockSection.Sites, "https://WWW.Example.com/"), null).Ok);

        Assert.Equal("example.com", Assert.Single(service.View().Sites).Value);
        // A new service reloads from disk, so this proves the canonical value was saved and not
        // only held in memory.
        Assert.Equal("example.com", Assert.Single(Service().View().Sites).Value);
    }

    [Fact]
    public void CommittedItemRefusesDeleteWhilePlainItemDeletes()
    {
        var service = Service();
        // This commitment makes the notepad entry undeletable, while calc, added without one, can
        // be removed.
        service.Add(Input(BlockSection.Apps, "notepad.exe"), new CommitmentInput(true, false, 3));
        service.Add(Input(BlockSection.Apps, "calc.exe"), null);
        var apps = service.Get().Apps;

        Assert.False(service.Delete(BlockSection.Apps, apps.Single(a => a.Value == "notepad.exe").Id));
        Assert.True(service.Delete(BlockSection.Apps, apps.Single(a => a.Value == "calc.exe").Id));
        Assert.Equal("notepad.exe", Assert.Single(service.Get().Apps).Value);
    }

    [Fact]
    public void ImportOfAnExportAddsOnlyWhatIsNew()
    {
        var service = Service();
        service.Add(Input(BlockSection.Sites, "a.com"), null);
        service.Add(Input(BlockSection.Sites, "b.com"), null);
        var exported = service.Export(BlockSection.Sites)!;

        // The import is the export plus one new value, so only c.com is added and insertion order
        // is kept.
        Assert.True(service.Import(BlockSection.Sites, [.. exported, "c.com"], null).Ok);
        Assert.Equal(["a.com", "b.com", "c.com"], service.View().Sites.Select(s => s.Value));

        // An import that brings nothing new reports Invalid rather than Ok.
        var again = service.Import(BlockSection.Sites, exported, null);
        Assert.Equal(BlockAddFailure.Invalid, again.Failure);
        // An empty section exports as null, not as an empty list.
        Assert.Null(service.Export(BlockSection.Apps));
    }

    /// <summary>
    /// Blank text and a malformed extension id are Invalid; system folders, a drive root, the
    /// Evmeno program folder and a bare user folder are Unsafe; a lone wildcard is Broad.
    /// </summary>
    [Theory]
    [InlineData(BlockSection.Sites, "  ", BlockAddFailure.Invalid)]
    [InlineData(BlockSection.Folders, "C:/Windows", BlockAddFailure.Unsafe)]
    [InlineData(BlockSection.Folders, "C:/Windows/System32", BlockAddFailure.Unsafe)]
    [InlineData(BlockSection.Paths, "C:/", BlockAddFailure.Unsafe)]
    [InlineData(BlockSection.Paths, "C:/Program Files/Evmeno", BlockAddFailure.Unsafe)]
    [InlineData(BlockSection.Folders, "C:/Users/kid", BlockAddFailure.Unsafe)]
    [InlineData(BlockSection.Sites, "*", BlockAddFailure.Broad)]
    [InlineData(BlockSection.Extensions, "not-an-extension-id", BlockAddFailure.Invalid)]
    public void RefusesWhatIsNotASafeSpecificEntry(BlockSection section, string value, BlockAddFailure failure)
    {
        Assert.Equal(failure, Service().Add(Input(section, value), null).Failure);
    }

    [Fact]
    public void SafeFolderAndExtensionAreAccepted()
    {
        var service = Service();
        Assert.True(service.Add(Input(BlockSection.Folders, "C:/Users/kid/Games"), null).Ok);
        Assert.True(service.Add(Input(BlockSection.Extensions, new string('a', 32)), null).Ok);
        // A time limit needs a positive daily count: zero is refused, 30 is accepted.
        Assert.False(service.Add(Input(BlockSection.TimeLimits, "game.exe") with { DailyMinutes = 0 }, null).Ok);
        Assert.True(service.Add(Input(BlockSection.TimeLimits, "game.exe") with { DailyMinutes = 30 }, null).Ok);
    }

    [Fact]
    public void FullSectionRefusesANewItemButTakesAnUpdate()
    {
        var full = new BlockSet
        {
            Sites = Enumerable.Range(0, BlockSafety.MaxPerSection)
                .Select(i => new BlockItem($"id{i}", $"site{i}.com", false, false, null, 1, AppMatch.Process))
                .ToList(),
        };
        // The store is filled to exactly MaxPerSection directly, bypassing the limit checks in
        // Add.
        Assert.True(new SelfBlockStore(Folder).Save(full));

        var service = Service();
        Assert.Equal(BlockAddFailure.Full, service.Add(Input(BlockSection.Sites, "new.com"), null).Failure);
        // At the cap an existing value still counts as an update, so it succeeds and takes the new
        // commitment, which sets Lifetime.
        Assert.True(service.Add(Input(BlockSection.Sites, "site7.com"), new CommitmentInput(true, true, 0)).Ok);
        Assert.True(service.Get().Sites.Single(s => s.Value == "site7.com").Lifetime);
    }

    [Fact]
    public void MirrorCarriesPromisesAndMergesRestoredRows()
    {
        const long now = 1_000_000_000;
        var set = new BlockSet
        {
            Sites = [new BlockItem("s1", "example.com", true, false, now + 36 * 3_600_000L, 5, AppMatch.Process)],
            Apps = [new BlockItem("a1", "game.exe", false, false, null, 5, AppMatch.Process)],
        };

        var wire = BlockMirror.ToWire(set, now);
        Assert.Equal([BlockSection.Sites, BlockSection.Apps], wire.Select(w => w.Section));
        // The promise ends 36 hours after now, which is 1.5 days and is reported as a term of 2
        // days.
        Assert.Equal((true, 2), (wire[0].Promised, wire[0].TermDays));
        Assert.False(wire[1].Promised);

        RemoteBlock[] restored =
        [
            new("r1", BlockSection.Apps, "GAME.exe", AppMatch.Process, true, true, null, 3, null, null),
            new("r2", BlockSection.Apps, "*", AppMatch.Process, false, false, null, 3, null, null),
        ];
        // GAME.exe matches game.exe despite its case and makes it lifetime, while the wildcard row
        // is dropped, so nothing is added.
        var merged = BlockMirror.MergeRestored(set, restored, now, new HashSet<string>());
        Assert.Equal((0, 1), (merged.Added, merged.Strengthened));
        Assert.True(Assert.Single(merged.Blocks.Apps).Lifetime);
        // The input set is left unchanged; the merged result is a separate set.
        Assert.False(set.Apps[0].Lifetime);
    }

    [Fact]
    public void FingerprintFollowsTheContent()
    {
        BlockSet Make(long? until) => new()
        {
            Sites = [new BlockItem("s1", "example.com", until is not null, false, until, 5, AppMatch.Process)],
        };

        Assert.Equal(BlockMirror.Fingerprint(Make(9)), BlockMirror.Fingerprint(Make(9)));
        // Only the end time differs here, yet the fingerprint changes, while identical content
        // gives identical fingerprints.
        Assert.NotEqual(BlockMirror.Fingerprint(Make(9)), BlockMirror.Fingerprint(Make(10)));
    }
}
