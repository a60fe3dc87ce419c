/*
 * Names four conditions that can block arming; values carry no behavior.
 */
namespace Evmeno.Desktop.Core;

public enum ArmingBlocker
{
    NotWindows,
    NoExe,
    NoPassword,
    NotPaid
}
