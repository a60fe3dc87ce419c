using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evmeno.Desktop.Core;

/// <summary>
/// Persists the activation grant and the last cached status. SessionToken is
/// a bearer secret; the grant and the status live in two separate files.
/// </summary>
public sealed class LicenseStore
{
    private readonly string _licenseFile;
    private readonly string _statusFile;
    private readonly Func<long> _now;

    public LicenseStore(string stateDir, Func<long>? now = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDir);
        _licenseFile = Path.Combine(stateDir, "license.json");
        _statusFile = Path.Combine(stateDir, "license_status.json");
        // Times are milliseconds since the Unix epoch. The clock can be injected so that CheckedAt
        // can be set in tests.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    // The locally stored grant, or null when not activated.
    public LicenseRecord? LoadLicense()
    {
        LicenseDto? raw = ReadJson<LicenseDto>(_licenseFile);
        // An empty token counts as no grant. ClearLicense relies on this when the file cannot be
        // deleted.
        if (raw is null || string.IsNullOrEmpty(raw.SessionToken))
        {
            return null;
        }
        return new LicenseRecord(
            SessionToken: raw.SessionToken,
            Hwid: raw.Hwid ?? "",
            Email: raw.Email ?? "");
    }

    public bool SaveLicense(LicenseRecord r) => WriteInPlace(_licenseFile, new LicenseDto
    {
        SessionToken = r.SessionToken,
        Hwid = r.Hwid,
        Email = r.Email,
    });

    /// <summary>
    /// Empty the grant. The file is first overwritten with an empty object
    /// and then deleted; LoadLicense treats an empty token as no grant, so
    /// the grant is gone even if the delete fails. The status file is left
    /// as it is.
    /// </summary>
    public bool ClearLicense()
    {
        try
        {
            if (!File.Exists(_licenseFile))
            {
                return true;
            }
            // EmptyObject is written as "{}". Reading that back gives SessionToken its default "",
            // so LoadLicense returns null.
            if (!WriteInPlace(_licenseFile, EmptyObject))
            {
                return false;
            }
            try
            {
                File.Delete(_licenseFile);
            }
            catch
            {
                // The readers all treat an empty token as no grant, so a
                // file that could not be removed is still not a grant.
            }
            // The file is read back so that success means no grant can be loaded, whether or not
            // the delete worked.
            return LoadLicense() is null;
        }
        catch
        {
            return false;
        }
    }

    // The last verified answer from the cloud, or null before any check.
    public CachedStatus? LoadStatus()
    {
        StatusDto? raw = ReadJson<StatusDto>(_statusFile);
        return raw is null
            ? null
            : new CachedStatus(raw.State, raw.ExpiresAt, raw.GraceEndsAt, raw.Ok, raw.CheckedAt);
    }

    /// <summary>
    /// CheckedAt always comes from the store's clock, never from the caller.
    /// </summary>
    public bool SaveStatus(string state, string expiresAt, string graceEndsAt, bool ok)
        => WriteInPlace(_statusFile, new StatusDto
        {
            State = state,
            ExpiresAt = expiresAt,
            GraceEndsAt = graceEndsAt,
            Ok = ok,
            CheckedAt = _now(),
        });

    public LicenseStatusView? ToStatusView()
    {
        LicenseRecord? lic = LoadLicense();
        CachedStatus? st = LoadStatus();
        // Null only when both files are absent. If either one exists, a view is returned and the
        // missing side is null or false.
        if (lic is null && st is null)
        {
            return null;
        }
        return new LicenseStatusView(
            State: st?.State,
            ExpiresAt: st?.ExpiresAt,
            Ok: st?.Ok ?? false,
            HwidMasked: lic is null ? null : MachineIdentity.Mask(lic.Hwid),
            Email: lic?.Email);
    }

    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            // A missing file, an IO or access failure, or malformed JSON all read as absent. Any
            // other exception type propagates.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception e) when (e is IOException
                                    or JsonException
                                    or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Writes the file directly, creating its folder when needed.
    private static bool WriteInPlace(string path, object value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Snake case names the keys on disk, e.g. SessionToken becomes session_token and GraceEndsAt
    /// becomes grace_ends_at. Changing the policy would stop existing files from loading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private static readonly IReadOnlyDictionary<string, object> EmptyObject =
        new Dictionary<string, object>();

    private sealed class LicenseDto
    {
        public string? Hwid { get; set; }
        public string? Email { get; set; }
        /// <summary>
        /// Defaults to "" so a file without session_token loads as an empty token, which means no
        /// grant.
        /// </summary>
        public string SessionToken { get; set; } = "";
    }

    private sealed class StatusDto
    {
        public string? State { get; set; }
        public string? ExpiresAt { get; set; }
        public string? GraceEndsAt { get; set; }
        public bool Ok { get; set; }
        public long CheckedAt { get; set; }
    }
}
