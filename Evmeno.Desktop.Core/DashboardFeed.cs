namespace Evmeno.Desktop.Core;

using System.Text.Json.Serialization;
using System.Threading.Tasks;

public sealed record ProtectionSnapshot(
    bool Protected,
    bool BrowserPolicyActive,
    bool SystemDnsActive,
    bool DnsFirewallActive,
    bool GuardianRunning,
    long CheckedAt)
{
    public ProtectionStatusWire ToWire() => new(
        Protected,
        BrowserPolicyActive,
        SystemDnsActive,
        DnsFirewallActive,
        GuardianRunning,
        CheckedAt);
}

/// JSON shape of the `evt:status` payload.
public sealed record ProtectionStatusWire(
    [property: JsonPropertyName("protected")] bool Protected,
    [property: JsonPropertyName("browserPolicyActive")] bool BrowserPolicyActive,
    [property: JsonPropertyName("systemDnsActive")] bool SystemDnsActive,
    [property: JsonPropertyName("dnsFirewallActive")] bool DnsFirewallActive,
    [property: JsonPropertyName("guardianRunning")] bool GuardianRunning,
    [property: JsonPropertyName("checkedAt")] long CheckedAt);

/// Fans cached arming and update state out to the UI, and runs the protection
/// probe on demand. Concurrent status reads share one in-flight probe, and
/// after an act the feed reports `Settling` for a while so the caller can poll
/// faster until the reports arrive.
public sealed class DashboardFeed
{
    /// UI event for the arming pill — a practice, not the safety boundary.
    public const string ArmingEvent = "evt:arming-state";

    /// UI event for the update pill — never a gate.
    public const string UpdateEvent = "evt:update-state";

    /// Next `evt:status` from `ReadStatusAsync` / `ActedAsync`.
    public const string StatusEvent = "evt:status";

    /// Poll cadence while `Settling`.
    public const int SettleTickMs = 1000;

    /// How long to keep polling fast after we act.
    public const int SettleWindowMs = 20_000;

    private readonly Func<object?> _arming;
    private readonly Func<object?> _update;
    private readonly Func<ProtectionSnapshot> _probe;
    private readonly Action<string, object?> _emit;
    private readonly Func<long> _now;

    private long _settleUntil;
    private readonly object _gate = new();
    /// <summary>
    /// Starts as an already-completed null task, so the first ReadStatusAsync always launches a
    /// real probe.
    /// </summary>
    private Task<ProtectionSnapshot?> _read = Task.FromResult<ProtectionSnapshot?>(null);

    /// `now` defaults to `SteadyNow`.
    public DashboardFeed(
        Func<object?> arming,
        Func<object?> update,
        Func<ProtectionSnapshot> probe,
        Action<string, object?> emit,
        Func<long>? now = null)
    {
        ArgumentNullException.ThrowIfNull(arming);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(emit);
        _arming = arming;
        _update = update;
        _probe = probe;
        _emit = emit;
        // Any supplied clock must count milliseconds, the same unit as SettleWindowMs.
        _now = now ?? SteadyNow;
    }

    /// Tick-granular monotonic clock in milliseconds.
    public static long SteadyNow() => Environment.TickCount64;

    /// While true the loop polls at `SettleTickMs`. Derived, not stored, so the
    /// window cannot outlive its deadline.
    public bool Settling => _now() < Volatile.Read(ref _settleUntil);

    /// Arming push then update push, in that order.
    public void Tick()
    {
        _emit(ArmingEvent, _arming());
        _emit(UpdateEvent, _update());
    }

    /// Page entry: push arming, then re-probe status so the page never shows a
    /// stale result.
    public Task FollowAsync()
    {
        _emit(ArmingEvent, _arming());
        return ReadStatusAsync();
    }

    /// After we acted. Opens the settle window BEFORE probing, so whatever the
    /// loop sees meanwhile already knows a report is coming.
    public Task ActedAsync()
    {
        // Each act moves the deadline to now plus 20 000 ms: acting at tick 5 000 keeps Settling
        // true until 25 000, and a later act pushes it further.
        Volatile.Write(ref _settleUntil, _now() + SettleWindowMs);
        return FollowAsync();
    }

    /// Shared in-flight probe: a second ask joins the running probe instead of
    /// queueing another. Once it has completed, the next ask is a real probe.
    public Task<ProtectionSnapshot?> ReadStatusAsync()
    {
        // The completion check and the swap of _read happen under one lock, so two concurrent
        // callers can never start two probes.
        lock (_gate)
        {
            if (!_read.IsCompleted)
            {
                return _read;
            }
            _read = ProbeAndPushAsync();
            return _read;
        }
    }

    private async Task<ProtectionSnapshot?> ProbeAndPushAsync()
    {
        ProtectionSnapshot snapshot;
        try
        {
            // Task.Run moves the probe onto the thread pool, so ProbeAndPushAsync returns at this
            // await and the lock in ReadStatusAsync is not held while probing.
            snapshot = await Task.Run(_probe);
        }
        catch (Exception)
        {
            // A failed probe yields null and pushes nothing; the next read retries.
            return null;
        }

        // Only a successful probe reaches the UI, and every caller joined to this read gets the
        // same snapshot.
        _emit(StatusEvent, snapshot.ToWire());
        return snapshot;
    }
}
