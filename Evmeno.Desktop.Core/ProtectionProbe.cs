using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Evmeno.Desktop.Core;

/// <summary>
/// Reads what the guardian reports in the state folder (<c>protection_status.json</c>), and what
/// this process may do about arming it.
/// </summary>
public static class ProtectionProbe
{
    public const string FileName = "protection_status.json";

    /// <summary>A heartbeat older (or further ahead) than this means the guardian is not running.</summary>
    public const long HeartbeatFreshMs = 60_000;

    /// <summary>The protection as reported now. A missing or torn file reads as all false.</summary>
    public static ProtectionSnapshot Status(string stateDir)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var doc = ReadObject(Path.Combine(stateDir, FileName));
        bool Flag(string name) => doc is not null && ProgramLock.Bool(doc.RootElement, name);
        bool browser = Flag("browser_policy_active");
        bool dns = Flag("system_dns_active");
        bool firewall = Flag("dns_firewall_active");
        bool running = Running(doc, now);
        return new ProtectionSnapshot(browser && dns && firewall && running, browser, dns, firewall, running, now);
    }

    /// <summary>Whether the guardian's heartbeat is within <see cref="HeartbeatFreshMs"/> of now.</summary>
    public static bool GuardianRunning(string stateDir)
    {
        using var doc = ReadObject(Path.Combine(stateDir, FileName));
        return Running(doc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static bool Running(JsonDocument? doc, long now) =>
        doc is not null && ProgramLock.Long(doc.RootElement, "heartbeat_ms") is var heartbeat
        && heartbeat >= now - HeartbeatFreshMs && heartbeat <= now + HeartbeatFreshMs;

    /// <summary>A JSON object file the guardian writes; a missing, torn or non-object file is null.</summary>
    internal static JsonDocument? ReadObject(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
            return null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Whether this process runs as an administrator. Always false off Windows.</summary>
    public static bool Elevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Elevated already, or UAC is on so a prompt can elevate. Always false off Windows.</summary>
    public static bool CanElevate()
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (Elevated()) return true;
        try
        {
            object? lua = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", null);
            return lua is not 0;
        }
        catch (Exception e) when (e is IOException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
