using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evmeno.Desktop.Core;

/// <summary>
/// The trusted clock the service records, for the app to cross-check the clock it reads.
/// <see cref="NowUtcMs"/> uses the monotonic counter to catch a clock moved back.
/// </summary>
public static class TrustedClock
{
    public const string FileName = "trusted-clock.json";

    /// <summary>
    /// How long after a recording the monotonic counter alone is trusted; longer extrapolations fall back to the
    /// later of the clock and the recording.
    /// </summary>
    public const long FreshForMs = 5 * 60 * 1000;

    public static string FilePath => Path.Combine(InstallPaths.Directory, FileName);

    /// <summary>
    /// The recording one sample implies while its counter is fresh, else the later of
    /// <paramref name="localUtcMs"/> and the recording.
    /// Shared with the service's half of the cross-check.
    /// </summary>
    public static long NowUtcMs(Reading? reading, long tickMs, long localUtcMs)
    {
        if (reading is null)
        {
            // With no reading, the local clock is used as it is.
            return localUtcMs;
        }

        // TickCount64 restarts at boot, so a negative gap means a reboot since the recording, and
        // the counter is not used.
        var since = tickMs - reading.TickMs;

        // Within 300000 ms the counter alone decides. For example, a reading of 1000000 at tick
        // 50000 gives 1060000 at tick 110000.
        if (since >= 0 && since <= FreshForMs)
        {
            return reading.TrustedUtcMs + since;
        }

        // A stale or post-reboot reading still sets a floor, so a clock moved back before the
        // recording reads as the recording.
        return Math.Max(localUtcMs, reading.TrustedUtcMs);
    }

    /// <summary>
    /// <paramref name="utcMs"/> in the zone the service named when it wrote the sample,
    /// so <see cref="DateTimeOffset.Offset"/> is the observer's zone and not the clock's.
    /// </summary>
    public static DateTimeOffset InZone(long utcMs, string? zoneId)
    {
        return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(utcMs),
                                        ZoneOrLocal(zoneId));
    }

    /// <summary>
    /// The time now, from the service's last trusted reading while its counter is fresh,
    /// else the local clock.
    /// </summary>
    public static DateTimeOffset Now()
    {
        var reading = TryRead(FilePath);

        return InZone(NowUtcMs(reading,
                               Environment.TickCount64,
                               DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                      reading?.ZoneId);
    }

    /// <summary>
    /// The zone when it still exists, else the machine's (a renamed zone from a
    /// version skew).
    /// </summary>
    public static TimeZoneInfo ZoneOrLocal(string? zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId))
        {
            return TimeZoneInfo.Local;
        }

        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    public static string Format(Reading reading)
    {
        // Invariant formatting keeps the numbers free of group separators or local digits. The
        // keys match the ones Parse reads.
        return FormattableString.Invariant(
            $"{{\"trusted_utc_ms\":{reading.TrustedUtcMs},\"tick_ms\":{reading.TickMs},\"zone\":{JsonSerializer.Serialize(reading.ZoneId, TrustedClockJsonContext.Default.String)}}}");
    }

    public sealed record Reading(long TrustedUtcMs, long TickMs, string ZoneId);

    public static Reading? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (!root.TryGetProperty("trusted_utc_ms", out var utc) || !utc.TryGetInt64(out var trusted) ||
                !root.TryGetProperty("tick_ms", out var tick) || !tick.TryGetInt64(out var ticks))
            {
                return null;
            }

            // A missing or non-string zone becomes "", which ZoneOrLocal maps to the machine's
            // zone.
            var zone = root.TryGetProperty("zone", out var z) && z.ValueKind == JsonValueKind.String
                ? z.GetString() ?? ""
                : "";

            // A trusted time of zero or less rejects the whole sample. Any tick value is accepted.
            return trusted > 0 ? new Reading(trusted, ticks, zone) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static Reading? TryRead(string path)
    {
        try
        {
            // A missing file gives null. Bad JSON gives null inside Parse.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

[JsonSerializable(typeof(string))]
internal sealed partial class TrustedClockJsonContext : JsonSerializerContext;
