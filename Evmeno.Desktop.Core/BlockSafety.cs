namespace Evmeno.Desktop.Core;

/// <summary>
/// The limits every block obeys wherever it comes from: what the user types, an import, or a
/// restore from the wire.
/// </summary>
public static class BlockSafety
{
    /// <summary>The most items one section holds.</summary>
    public const int MaxPerSection = 500;

    private const int MaxDailyMinutes = 24 * 60;

    private const int ExtensionIdLength = 32;

    public static int SectionCap(BlockSection section) => MaxPerSection;

    /// <summary>A daily allowance is 1 to 1440 minutes; none at all is not one.</summary>
    public static bool IsValidDailyMinutes(int? minutes) => minutes is >= 1 and <= MaxDailyMinutes;

    /// <summary>A browser extension id: exactly 32 letters from a to p.</summary>
    public static bool IsValidExtensionId(string value) =>
        value.Length == ExtensionIdLength && value.All(c => c is >= 'a' and <= 'p');

    /// <summary>A token that names something: at least one letter or digit, and no wildcard that
    /// would match every app.</summary>
    public static bool IsSpecificAppToken(string value, AppMatch match) =>
        value.Any(char.IsLetterOrDigit) && value.IndexOfAny(['*', '?']) < 0;

    public static bool IsSafeToLockFolder(string folder) => IsSafeTarget(folder);

    public static bool IsSafePathTarget(string path) => IsSafeTarget(path);

    /// <summary>
    /// Blocking a drive root, Windows, the machine's shared folders, a whole profile or Evmeno's
    /// own folders would stop the machine or the protection itself, so none of them is a target.
    /// </summary>
    private static bool IsSafeTarget(string value)
    {
        string path = TimeLimitTarget.NormalizePath(value).TrimEnd('\\');
        // A drive letter, a colon, a backslash and at least one folder below the root.
        if (path.Length < 4 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\') return false;

        string windows = Folder(Environment.SpecialFolder.Windows, @"C:\Windows");
        if (path == windows || path.StartsWith(windows + '\\', StringComparison.Ordinal)) return false;

        string drive = windows[..3];
        string users = drive + "users";
        // Users itself, and each profile folder directly under it.
        if (path == users || path.StartsWith(users + '\\', StringComparison.Ordinal)
            && path.IndexOf('\\', users.Length + 1) < 0) return false;

        string[] shared =
        [
            Folder(Environment.SpecialFolder.ProgramFiles, drive + "program files"),
            Folder(Environment.SpecialFolder.ProgramFilesX86, drive + "program files (x86)"),
            Folder(Environment.SpecialFolder.CommonApplicationData, drive + "programdata"),
        ];
        if (shared.Contains(path)) return false;

        // Evmeno's own folders, anything under them, and every folder that holds them.
        foreach (string own in new[] { InstallPaths.Directory, StatePaths.Directory })
        {
            string ownPath = TimeLimitTarget.NormalizePath(own).TrimEnd('\\');
            if (path == ownPath || path.StartsWith(ownPath + '\\', StringComparison.Ordinal)
                || ownPath.StartsWith(path + '\\', StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>A known folder in the form paths are compared in, or the usual location when the
    /// lookup yields nothing.</summary>
    private static string Folder(Environment.SpecialFolder folder, string fallback)
    {
        string found = Environment.GetFolderPath(folder);
        return TimeLimitTarget.NormalizePath(string.IsNullOrWhiteSpace(found) ? fallback : found).TrimEnd('\\');
    }
}
