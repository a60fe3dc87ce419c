using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evmeno.Desktop.Core;

/// <summary>
/// JSON persistence of the self-imposed blocks. Two files in the app state
/// directory: <c>self_blocks.json</c>, a plain list of the blocked values per
/// section; and <c>self_block_commitments.json</c>, a map from value to its
/// commitment for the values that have one.
/// </summary>
public sealed class SelfBlockStore
{
    public static string DefaultStateDir => StatePaths.Directory;

    /// <summary>
    /// CamelCase gives the wire keys, so DailyMinutes is written as dailyMinutes. Never writes null
    /// properties explicitly, except where a property overrides it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly string _blocksFile;
    private readonly string _commitmentsFile;
    private readonly Func<long> _now;

    public SelfBlockStore(string stateDir, Func<long>? now = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        _blocksFile = Path.Combine(stateDir, "self_blocks.json");
        _commitmentsFile = Path.Combine(stateDir, "self_block_commitments.json");
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// The persisted state, merged with its commitments as of now. A missing
    /// file is an empty section, and torn or non-JSON bytes read as empty,
    /// which the next write then replaces wholesale (Mac parity).
    /// </summary>
    public BlockSet Load()
    {
        var blocks = ReadBlocks();
        var commitments = ReadCommitments();
        return SelfBlocks.Merge(blocks, commitments, _now());
    }

    /// <summary>
    /// Writes both files, commitments first (a half-write then over-blocks
    /// rather than leaving an unprotected block). Returns whether the write
    /// succeeded.
    /// </summary>
    public bool Save(BlockSet set)
    {
        var (blocks, commitments) = SelfBlocks.Split(set);
        // The keys are compared ordinally, so "Example.com" and "example.com" are separate
        // commitments.
        var commitmentsDto = commitments.ToDictionary(
            kv => kv.Key,
            kv => new CommitmentDto { Mandatory = kv.Value.Mandatory, Lifetime = kv.Value.Lifetime, Until = kv.Value.Until },
            StringComparer.Ordinal);
        var blocksDto = new Dictionary<string, List<StoredDto>>(StringComparer.Ordinal);
        // Every section is written, even an empty one, so its key is present on the next read.
        foreach (var section in BlockWire.Sections)
        {
            blocksDto[BlockWire.Wire(section)] = blocks[section].Select(s => new StoredDto
            {
                Id = s.Id,
                Value = s.Value,
                CreatedAt = s.CreatedAt,
                Match = BlockWire.Wire(s.Match),
                DailyMinutes = s.DailyMinutes,
                // Schedule flattens to three keys (contract: block-site.md §View).
                DaysMask = s.Schedule?.DaysMask,
                WindowStartMin = s.Schedule?.WindowStartMin,
                WindowEndMin = s.Schedule?.WindowEndMin,
            }).ToList();
        }
        // Both files are overwritten in place.
        return WriteInPlace(_commitmentsFile, commitmentsDto)
            && WriteInPlace(_blocksFile, blocksDto);
    }

    /// <summary>
    /// Every section key present (missing section → empty, Mac parity); items
    /// without an id or value are ignored; a missing file, or torn/non-JSON
    /// bytes, is all-empty. Each item carries <c>match</c> (any missing or
    /// unknown value → process, Mac parity).
    /// </summary>
    private Dictionary<BlockSection, List<StoredBlock>> ReadBlocks()
    {
        var result = new Dictionary<BlockSection, List<StoredBlock>>();
        // Every section starts out empty, so a missing file, a missing key or a null list still
        // yields all sections.
        foreach (var section in BlockWire.Sections) result[section] = [];
        var dict = ReadJson<Dictionary<string, List<StoredDto>>>(_blocksFile);
        if (dict is null) return result;
        foreach (var section in BlockWire.Sections)
        {
            if (!dict.TryGetValue(BlockWire.Wire(section), out var items) || items is null) continue;
            foreach (var it in items)
            {
                // Only a null value is dropped; an empty value string is kept. An id missing from
                // the JSON defaults to "" and is dropped here.
                if (string.IsNullOrEmpty(it.Id) || it.Value is null) continue;
                result[section].Add(new StoredBlock(it.Id, it.Value, it.CreatedAt,
                    BlockWire.ParseMatch(it.Match), it.DailyMinutes,
                    ItemSchedule.Of(it.DaysMask, it.WindowStartMin, it.WindowEndMin)));
            }
        }
        return result;
    }

    /// <summary>
    /// The commitments map; unknown values skipped. A missing or torn file is
    /// empty: every block reads unlocked (Mac parity).
    /// </summary>
    private Dictionary<string, Commitment> ReadCommitments()
    {
        var dict = ReadJson<Dictionary<string, CommitmentDto>>(_commitmentsFile);
        var result = new Dictionary<string, Commitment>(StringComparer.Ordinal);
        if (dict is null) return result;
        foreach (var (value, dto) in dict)
        {
            // Entries with an empty key or a null body are skipped rather than failing the whole
            // map.
            if (string.IsNullOrEmpty(value) || dto is null) continue;
            result[value] = new Commitment(dto.Mandatory, dto.Lifetime, dto.Until);
        }
        return result;
    }

    /// <summary>
    /// The decoding all reads go through: null for a missing file, and null
    /// for bytes that cannot be read or are not JSON of the expected shape.
    /// The file is never touched here.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            // JSON of the wrong shape throws JsonException and reads as null. A literal null
            // document also deserializes to null.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrite this file IN PLACE (CreateDirectory + WriteAllText). A failure
    /// just leaves the previous content. Returns whether the write succeeded.
    /// </summary>
    private static bool WriteInPlace(string path, object value)
    {
        try
        {
            // GetDirectoryName cannot be null here, because every path comes from Path.Combine
            // with a non-empty state directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // WriteAllText truncates the file before writing. A write cut short can leave torn
            // bytes, which ReadJson then reads as empty.
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private sealed class StoredDto
    {
        /// <summary>
        /// The empty default makes a missing id detectable in ReadBlocks.
        /// </summary>
        public string Id { get; set; } = "";
        public string? Value { get; set; }
        public long CreatedAt { get; set; }
        public string? Match { get; set; }
        /// <summary>
        /// Unlike the other nullable fields, a null DailyMinutes is left out of the JSON entirely.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? DailyMinutes { get; set; }
        public int? DaysMask { get; set; }
        public int? WindowStartMin { get; set; }
        public int? WindowEndMin { get; set; }
    }

    private sealed class CommitmentDto
    {
        public bool Mandatory { get; set; }
        public bool Lifetime { get; set; }
        public long? Until { get; set; }
    }
}
