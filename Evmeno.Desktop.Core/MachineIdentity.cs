using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Evmeno.Desktop.Core;

public static class MachineIdentity
{
    private static string? _cached;

    public static string Hwid()
    {
        // The registry GUID comes first, and the fingerprint only when it is absent or unreadable.
        // The result is cached, so a later change is not seen until the process restarts.
        _cached ??= ReadMachineGuid() ?? FingerprintFallback();
        return _cached;
    }

    public static string MachineName()
    {
        try
        {
            // An empty name falls back to "PC".
            return string.IsNullOrEmpty(Environment.MachineName)
                ? "PC" : Environment.MachineName;
        }
        catch
        {
            return "PC";
        }
    }

    /// <summary>First and last few characters, so two PCs can be told apart without showing the full id.</summary>
    public static string Mask(string id)
    {
        // Example: "abcdefghij" becomes "abcd…ghij". Ids of 8 characters or fewer are shown whole.
        return id.Length > 8 ? $"{id[..4]}…{id[^4..]}" : id;
    }

    // ---- private ---- //

    /// <summary>
    /// The Windows machine GUID, which rarely changes.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view means a 32-bit process reads the same key rather than a redirected
            // one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = (key?.GetValue("MachineGuid") as string)?.Trim();
            return string.IsNullOrEmpty(guid) ? null : guid;
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException
                                   or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// When the registry is unreadable: a hash of host name, architecture and
    /// CPU model, stable on the same PC.
    /// </summary>
    private static string FingerprintFallback()
    {
        var parts = new[]
        {
            SafeHostname(),
            Arch(),
            CpuModel(),
            "win32",
        };
        // Example input: "HOST|x64|cpu name|win32". An empty hostname or CPU still hashes.
        var raw = string.Join('|', parts);
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        // "fp-" marks it as a fingerprint rather than a registry GUID, so the two
        // can never collide and the server can tell them apart.
        return $"fp-{hash[..32]}";
    }

    private static string SafeHostname()
    {
        try { return Environment.MachineName; }
        catch { return ""; }
    }

    private static string Arch() => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.X86 => "ia32",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => nameof(System.Runtime.InteropServices.Architecture.X64).ToLowerInvariant(),
    };

    private static string CpuModel()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            // Only processor 0 is read. A missing value gives "".
            return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException
                                   or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
