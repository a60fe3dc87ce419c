namespace Evmeno.Desktop.Core;

/// <summary>What the app picker stores for a program it offers.</summary>
public static class AppPick
{
    /// <summary>The executable's file name, as a rule matches it, or empty when it is not one
    /// a rule can name.</summary>
    public static string StoredValue(string exe)
    {
        string name = Path.GetFileName(exe.Trim());
        return TimeLimitTarget.IsValidName(name) && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name
            : "";
    }

    /// <summary>The folder offered with it: where it was installed, else its own folder.</summary>
    public static string OfferedFolder(string exe, string? installFolder) =>
        string.IsNullOrEmpty(installFolder) ? Path.GetDirectoryName(exe) ?? "" : installFolder;
}
