namespace Evmeno.Shell;

/// <summary>Facts about this build of the shell.</summary>
internal static class AppInfo
{
    /// <summary>The shell's own version, as the build stamps it into the executable.</summary>
    public static string Version { get; } = Application.ProductVersion;
}
