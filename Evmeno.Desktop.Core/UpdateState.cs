using System.Text.Json;

namespace Evmeno.Desktop.Core;

/// <summary>
/// What an update check decided, as the client reads it (the shared
/// <c>update_state.json</c> contract, see docs/apis/block-site.md).
/// </summary>
public sealed record UpdateStateView(
    string Status,
    string? Version,
    string? CurrentVersion,
    string? Notes,
    bool Mandatory,
    int Percent,
    long CheckedAt,
    long PollSeq);

/// <summary>
/// Reads the shared <c>update_state.json</c>, written by the Mac app's update
/// check. Reader and writer share a schema and nothing else that can go wrong
/// (a writer that stops writing, or a sandbox that cannot read another app's
/// container). Every failure reads as <c>idle</c>, which is what the user
/// already has on screen.
/// </summary>
public sealed class UpdateStateFile
{
    private static readonly HashSet<string> KnownStatus = new(StringComparer.Ordinal)
    {
        "idle", "checking", "up_to_date", "available", "downloading", "verifying",
        "ready", "applying", "offline", "verify_failed", "error",
    };

    /// <summary>
    /// A checkedAt up to 5000 ms ahead of now is accepted. With now = 1000000, a value of 1005000
    /// passes and 1005001 reads as idle.
    /// </summary>
    private const long FutureSkewMs = 5000;

    private readonly string _path;

    public UpdateStateFile(string stateDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        _path = Path.Combine(stateDir, "update_state.json");
    }

    /// <summary>
    /// The decoding every status read goes through: a future checkedAt
    /// (wrong writer clock) is distrusted as a whole, an unknown status
    /// degrades to idle, and a missing file, torn bytes, or a value of the
    /// wrong JSON type all read as idle.
    /// </summary>
    public UpdateStateView Read(string? fallbackVersion, long now)
    {
        // The idle view still carries fallbackVersion as the current version.
        var idle = new UpdateStateView("idle", null, fallbackVersion, null, false, 0, 0, 0);
        try
        {
            if (!File.Exists(_path)) return idle;
            using var doc = JsonDocument.Parse(File.ReadAllText(_path));
            var root = doc.RootElement;
            // A root that is an array or a scalar is not the expected document.
            if (root.ValueKind != JsonValueKind.Object) return idle;

            var checkedAt = Num(root, "checkedAt");
            // A missing or non-integer checkedAt reads as 0, which always passes this check.
            if (checkedAt > now + FutureSkewMs) return idle;

            // An unknown or non-string status becomes idle, while the other fields are still kept.
            var status = Str(root, "status");
            return new UpdateStateView(
                status is not null && KnownStatus.Contains(status) ? status : "idle",
                Str(root, "version"),
                Str(root, "currentVersion") ?? fallbackVersion,
                Str(root, "notes"),
                root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
                (int)Num(root, "percent"),
                checkedAt,
                Num(root, "pollSeq"));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return idle;
        }
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A fractional number such as 42.5 fails TryGetInt64 and reads as 0, the same as a missing
    /// field.
    /// </summary>
    private static long Num(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : 0;
}
