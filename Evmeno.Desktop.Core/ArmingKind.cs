/*
 * Lists seven arming states or outcomes as plain enum values without logic.
 */
namespace Evmeno.Desktop.Core;

public enum ArmingKind
{
    Armed,
    NotEligible,
    ArmInProcess,
    NeedsElevation,
    CannotElevate,
    FirstRun,
    Rearm
}
