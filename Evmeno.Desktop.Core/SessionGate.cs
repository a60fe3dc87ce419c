namespace Evmeno.Desktop.Core;

/// <summary>
/// Which entry screen the server names for a device without a licence.
/// </summary>
public enum SessionGate
{
    /// <summary>
    /// The server status new_device maps here.
    /// </summary>
    Signup,
    Login,
    Recover
}
