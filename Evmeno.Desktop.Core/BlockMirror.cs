using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Evmeno.Desktop.Core;

/// <summary>Bridges the local blocklist and the wire's generic rows.</summary>
public static class BlockMirror
{
    /// <summary>The longest id a wire block row may carry.</summary>
    public const int MaxIdLength = 64;
    /// <summary>The longest value a wire block row may carry; longer values are cut.</summary>
    public const int MaxValueLength = 512;

    // Folders are never restored into this device from the wire.
    static bool RestoresInto(BlockSection section) => section is not BlockSection.Folders;

    /// <summary>Each local section, as the wire's generic rows, in the canonical order.
    /// A promised term is re-derived into whole days, rounded up and never below one day.</summary>
    public static List<MirrorItem> ToWire(BlockSet set, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(set);
        var items = new List<MirrorItem>();
        // BlockWire.Sections fixes the section order of the output.
        foreach (var section in BlockWire.Sections)
        {
            // Twins (scheme/case/slash/dot spellings of one site) fold on the
            // way OUT too.
            foreach (var item in section == BlockSection.Sites
                ? FoldSiteTwins(set.Sites) : set[section])
            {
                var row = ToWireItem(section, item, nowMs);
                if (row is not null) items.Add(row);
            }
        }
        return items;
    }

    static MirrorItem? ToWireItem(BlockSection section, BlockItem item, long nowMs)
    {
        // Shape rules live here, not in each platform's core.
        if (string.IsNullOrEmpty(item.Id) || item.Id.Length > MaxIdLength) return null;
        // Trim before the checks, so a whitespace-only value mirrors nothing and truncation counts
        // only real characters.
        var value = item.Value?.Trim() ?? "";
        if (value.Length == 0) return null;
        if (value.Length > MaxValueLength) value = value[..MaxValueLength];
        // A daily time limit carries its allowance to the other OSes.
        int? daily = null;
        if (section == BlockSection.TimeLimits)
        {
            // The rule's own floor: an invalid allowance mirrors nothing.
            if (!BlockSafety.IsValidDailyMinutes(item.DailyMinutes)) return null;
            daily = item.DailyMinutes;
        }
        var (promised, lifetime, termDays) = PromiseOf(item, nowMs);
        return new MirrorItem(
            item.Id,
            section,
            value,
            item.Match,
            BoundedCreatedAt(item.CreatedAt, nowMs),
            promised,
            lifetime,
            termDays,
            daily,
            section == BlockSection.Extensions ? null : item.Schedule);
    }

    static (bool promised, bool lifetime, int? termDays) PromiseOf(BlockItem item, long nowMs)
    {
        if (!item.Mandatory) return (false, false, null);
        if (item.Lifetime) return (true, true, null);
        // A mandatory item with neither a lifetime nor an end time mirrors as unpromised.
        if (item.Until is not { } untilMs) return (false, false, null);
        return (true, false, TermDays(untilMs, nowMs));
    }

    public static int TermDays(long untilMs, long nowMs)
    {
        var remaining = untilMs - nowMs;
        // Ceiling, never floor: a mid-day upload must not shorten what was promised.
        var days = remaining <= 0 ? 0 : (remaining + MsPerDay - 1) / MsPerDay;
        // An expired or past term still mirrors as one day, never zero, and the cap keeps the int
        // cast in range. Example: 36 hours left is 2 days; 1 ms left is 1 day.
        return (int)Math.Clamp(days, SelfBlocks.MinCommitmentDays, SelfBlocks.MaxCommitmentDays);
    }

    // Bound createdAt both ways: never negative, never later than "now".
    static long BoundedCreatedAt(long createdAt, long nowMs) => createdAt < 0 ? 0 : Math.Min(createdAt, nowMs);

    /// <summary>Folds scheme/case/slash/dot twins to one canonical row — ALL the spellings'
    /// bits union. Locally-stored spellings merge for real; the wire format's
    /// lossless-restore contract is unchanged since the receiving side folds twins the
    /// same way. Order: first canonical-spelling twin, then creation order.</summary>
    public static List<BlockItem> FoldSiteTwins(IReadOnlyList<BlockItem> sites)
    {
        ArgumentNullException.ThrowIfNull(sites);
        var order = new List<string>();
        var groups = new Dictionary<string, List<BlockItem>>(StringComparer.Ordinal);
        foreach (var item in sites)
        {
            var key = SelfBlocks.Key(BlockSection.Sites, item.Match, item.Value);
            // The order of first appearance fixes the output order, so folding keeps the input
            // order of distinct sites.
            if (!groups.TryGetValue(key, out var group)) { groups[key] = group = []; order.Add(key); }
            group.Add(item);
        }
        var folded = new List<BlockItem>(order.Count);
        foreach (var key in order)
        {
            var group = groups[key];
            // Prefer a spelling that is already canonical, then the oldest, then the
            // ordinal-lowest id, so every device picks the same base row.
            var first = group.OrderByDescending(i => i.Value == SiteAddress.Canonical(i.Value))
                .ThenBy(i => i.CreatedAt).ThenBy(i => i.Id, StringComparer.Ordinal).First();
            var merged = first;
            foreach (var other in group)
                if (!ReferenceEquals(other, first)) merged = SelfBlocks.Join(merged, other);
            // The merged row takes the canonical spelling, so matching stays spelling-proof.
            var canonical = SiteAddress.Canonical(merged.Value);
            // If canonicalising yields nothing, the joined value is kept as it is rather than
            // emptied.
            folded.Add(canonical.Length > 0 ? merged with { Value = canonical } : merged);
        }
        return folded;
    }
    const long MsPerDay = 86_400_000L;

    /// A restored block whose match key already exists under another id strengthens
    /// that item in place instead of adding a second row for the same match.
    public static RestoreMerge MergeRestored(
        BlockSet local,
        IReadOnlyList<RemoteBlock> remote,
        long nowMs,
        IReadOnlySet<string> acknowledged)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(acknowledged);
        var effective = new BlockSet();
        // The merge works on this copy, so the lists in local are not modified.
        foreach (var section in BlockWire.Sections) effective[section].AddRange(local[section]);
        int added = 0, strengthened = 0, dropped = 0, droppedBlocked = 0;
        // Mandatory rows first, so their clocks win over input order.
        foreach (var row in remote.OrderByDescending(r => r.Mandatory))
        {
            // Rows that fail shape checks are skipped without touching any counter.
            if (ToBlockItem(row, nowMs) is not { } next) continue;
            var list = effective[row.Section];
            var index = IndexOfSameBlock(list, row.Section, next);
            if (index >= 0)
            {
                var joined = SelfBlocks.Join(list[index], next);
                // Only a change to Mandatory, Lifetime or Until replaces the local row and counts
                // as strengthened. A join that differs only in other fields is discarded.
                if (joined.Mandatory == list[index].Mandatory && joined.Lifetime == list[index].Lifetime
                    && joined.Until == list[index].Until) continue;
                list[index] = joined;
                strengthened++;
            }
            else if (!next.Mandatory && acknowledged.Contains(next.Id))
            {
                // A non-mandatory block the user already removed on purpose stays removed.
                droppedBlocked++;
            }
            else if (RestoresInto(row.Section) && IsSafeToRestore(row.Section, next))
            {
                // At the section cap the row is counted as dropped, and existing rows are never
                // evicted to make room.
                if (list.Count >= BlockSafety.SectionCap(row.Section)) dropped++;
                else { list.Add(next); added++; }
            }
        }
        return new RestoreMerge(effective, added, strengthened, dropped, droppedBlocked);
    }

    static int IndexOfSameBlock(List<BlockItem> list, BlockSection section, BlockItem item)
    {
        // An id match wins over a match-key match, so a restored row with a known id joins that
        // row even if its value now differs.
        var byId = list.FindIndex(have => have.Id == item.Id);
        if (byId >= 0) return byId;
        var key = SelfBlocks.Key(section, item.Match, item.Value);
        return list.FindIndex(have => SelfBlocks.Key(section, have.Match, have.Value) == key);
    }

    static BlockItem? ToBlockItem(RemoteBlock row, long nowMs)
    {
        var id = row.Id?.Trim() ?? "";
        var value = row.Value?.Trim() ?? "";
        if (id.Length == 0 || id.Length > MaxIdLength || value.Length == 0) return null;
        int? daily = null;
        if (row.Section == BlockSection.TimeLimits)
        {
            if (!BlockSafety.IsValidDailyMinutes(row.DailyMinutes)) return null;
            daily = row.DailyMinutes;
        }
        var lifetime = row.Mandatory && row.Lifetime;
        // An end time is kept only for a mandatory, non-lifetime row whose end is still in the
        // future. Otherwise the row restores as a plain block.
        var dated = row.Mandatory && !row.Lifetime && row.UntilMs is { } u && u > nowMs;
        // createdAtMs gets the same floor as the mirror's own timestamps.
        return new BlockItem(id, value, lifetime || dated, lifetime,
            dated ? row.UntilMs : null, row.CreatedAtMs < 0 ? 0 : row.CreatedAtMs, row.Match,
            daily, row.Section == BlockSection.Extensions ? null : row.Schedule);
    }

    /// <summary>Each section's own restore safety, in one place.</summary>
    static bool IsSafeToRestore(BlockSection section, BlockItem item) => section switch
    {
        BlockSection.Paths => BlockSafety.IsSafePathTarget(item.Value),
        BlockSection.Extensions => BlockSafety.IsValidExtensionId(item.Value),
        // Only a SPECIFIC token may restore: a sentinel like "*" is no
        // specific app at all — restoring it would block every app on the device.
        BlockSection.Apps or BlockSection.TimeLimits
            => BlockSafety.IsSpecificAppToken(item.Value, item.Match),
        _ => true,
    };

    /// <summary>The platforms cannot be byte-identical — they
    /// fingerprint equivalence instead.</summary>
    public static string Fingerprint(BlockSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var sb = new StringBuilder();
        foreach (var section in BlockWire.Sections)
        {
            sb.Append(BlockWire.Wire(section)).Append('\n');
            foreach (var item in set[section].OrderBy(i => i.Id, StringComparer.Ordinal))
                sb.Append(item.Id).Append('\u0001').Append(item.Value).Append('\u0001')
                    .Append(BlockWire.Wire(item.Match)).Append('\u0001')
                    .Append(item.Mandatory ? '1' : '0').Append(item.Lifetime ? '1' : '0').Append('\u0001')
                    .Append(item.Until?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-").Append('\u0001')
                    // The daily allowance is part of what the platforms must agree on,
                    // and so is the schedule.
                    .Append(item.DailyMinutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-")
                    .Append(item.Schedule is { } s ? $"\u0001{s.DaysMask}/{s.WindowStartMin}/{s.WindowEndMin}" : "").Append('\n');
        }
        // Uppercase hex of SHA-256, 64 characters, so fingerprints compare as plain strings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
