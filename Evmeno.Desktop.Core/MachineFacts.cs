using System.Text.Json.Serialization;

namespace Evmeno.Desktop.Core;

// The machine facts as sent on the wire.
public sealed record MachineInfoWire(
    [property: JsonPropertyName("hostname")] string Hostname);

public static class MachineFacts
{
    // The id shown for this PC: its HWID, masked.
    public static string MachineId(string hwid)
    {
        // A null hwid is rejected here, before it reaches Mask.
        ArgumentNullException.ThrowIfNull(hwid);
        return MachineIdentity.Mask(hwid);
    }

    public static MachineInfoWire MachineInfo(string machineName)
    {
        ArgumentNullException.ThrowIfNull(machineName);
        // The name is passed through as given and becomes the wire "hostname".
        return new MachineInfoWire(machineName);
    }
}
