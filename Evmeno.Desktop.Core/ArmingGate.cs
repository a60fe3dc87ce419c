namespace Evmeno.Desktop.Core;

/// <summary>What the arming decision is made from, as the shell gathers it.</summary>
public sealed record ArmingFacts(
    bool IsWindows,
    bool GuardianBundled,
    bool RemovalPasswordEverSet,
    bool SignedIn,
    bool GuardianRunning,
    bool Elevated,
    bool CanElevate);

/// <summary>The arming state; <paramref name="Blocker"/> is set only for NotEligible.</summary>
public sealed record ArmingDecision(ArmingKind Kind, ArmingBlocker? Blocker);

/// <summary>Whether this machine can be armed now, and how.</summary>
public static class ArmingGate
{
    /// <summary>The first rule that holds decides.</summary>
    public static ArmingDecision Decide(ArmingFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.IsWindows) return NotEligible(ArmingBlocker.NotWindows);
        if (facts.GuardianRunning) return new(ArmingKind.Armed, null);
        if (!facts.GuardianBundled) return NotEligible(ArmingBlocker.NoExe);
        if (!facts.SignedIn) return NotEligible(ArmingBlocker.NotPaid);
        if (!facts.Elevated && !facts.CanElevate) return new(ArmingKind.CannotElevate, null);
        // A removal password is only ever set by an earlier arming.
        return new(facts.RemovalPasswordEverSet ? ArmingKind.Rearm : ArmingKind.FirstRun, null);
    }

    private static ArmingDecision NotEligible(ArmingBlocker blocker) => new(ArmingKind.NotEligible, blocker);

    public static string KindWire(ArmingKind kind) => kind switch
    {
        ArmingKind.Armed => "armed",
        ArmingKind.NotEligible => "not_eligible",
        ArmingKind.ArmInProcess => "arm_in_process",
        ArmingKind.NeedsElevation => "needs_elevation",
        ArmingKind.CannotElevate => "cannot_elevate",
        ArmingKind.FirstRun => "first_run",
        _ => "rearm",
    };

    public static string BlockerWire(ArmingBlocker blocker) => blocker switch
    {
        ArmingBlocker.NotWindows => "not_windows",
        ArmingBlocker.NoExe => "no_exe",
        ArmingBlocker.NoPassword => "no_password",
        _ => "not_paid",
    };
}

/// <summary>The guardian's <c>arming.json</c> in the state folder.</summary>
public sealed class ArmingFile(string stateDir)
{
    private readonly string _path = Path.Combine(stateDir, "arming.json");

    /// <summary>True only for <c>"removal_password_set": true</c>; a missing or torn file is false.</summary>
    public bool RemovalPasswordEverSet()
    {
        using var doc = ProtectionProbe.ReadObject(_path);
        return doc is not null && ProgramLock.Bool(doc.RootElement, "removal_password_set");
    }
}
