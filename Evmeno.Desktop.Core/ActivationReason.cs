/*
 * Lists nine reasons an activation attempt can report; plain values without behavior.
 */
namespace Evmeno.Desktop.Core;

public enum ActivationReason
{
    Missing,
    Network,
    Revoked,
    EmailMismatch,
    Busy,
    BadCredentials,
    BadResponse,
    Error,
    AccountExists
}
