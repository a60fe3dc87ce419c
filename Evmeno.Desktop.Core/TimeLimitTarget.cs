namespace Evmeno.Desktop.Core;

/// <summary>
/// What one Time limit add box holds, written one way for the form and the model both.
/// </summary>
public static class TimeLimitTarget
{
    private const string ExeSuffix = ".exe";

    private const string LongPathPrefix = @"\\?\";

    private static readonly char[] PathMarkers = ['\\', '/', ':'];

    /// <summary>
    /// Characters a Windows path cannot carry. <c>/</c> and <c>:</c> stay legal because
    /// <c>Paths</c> already accepts them, and this guard must not refuse a pattern it would store.
    /// </summary>
    private static readonly char[] ForbiddenInPath = ['"', '*', '?', '<', '>', '|'];

    /// <summary>
    /// What the box held once invisible formatters are gone. Strips quotes too, because
    /// Explorer's Properties dialog copies a path that way.
    /// </summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Format characters go first so that one placed outside the quotes cannot stop them being
        // stripped.
        var cleaned = new string(value.Where(c => !IsInvisible(c)).ToArray());

        return SelfBlocks.StripSurroundingQuotes(cleaned);
    }

    /// <summary>
    /// Whether the target is a path built on a path separator or a drive.
    /// </summary>
    public static bool IsPath(string cleaned)
    {
        // Any colon counts as a marker, so "C:x.exe" is treated as a path and not a name.
        return cleaned.IndexOfAny(PathMarkers) >= 0;
    }

    /// <summary>
    /// A program someone could add: an absolute path to an <c>.exe</c>.
    /// </summary>
    public static bool IsValidPath(string cleaned)
    {
        var path = ToWindowsPath(cleaned);

        if (!Path.IsPathFullyQualified(path))
        {
            return false;
        }

        // Control characters are refused along with the listed ones.
        if (path.IndexOfAny(ForbiddenInPath) >= 0 || path.Any(char.IsControl))
        {
            return false;
        }

        // The search starts after the drive's "C:", so any later colon refuses the path, as in
        // "C:\a.exe:s".
        if (path.IndexOf(':', 2) >= 0)
        {
            return false;
        }

        var file = Path.GetFileName(path);

        // A file name of just ".exe" is refused because something must come before the suffix.
        return file.Length > ExeSuffix.Length &&
               file.EndsWith(ExeSuffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A program someone could add by name: one file name, no path in it.
    /// </summary>
    public static bool IsValidName(string cleaned)
    {
        if (cleaned.Length is 0 || IsPath(cleaned))
        {
            return false;
        }

        // The invalid file name characters include \, / and :, but IsPath has already refused
        // those.
        return cleaned.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    /// <summary>
    /// One form a full path can be compared in. Backslash and forward slash name the same path
    /// (<c>C:/Program Files/Evmeno/Guard/Evmeno.exe</c> is the Explorer form), and so does an
    /// extended-length path: the process watcher reports an image path in this form, and
    /// <c>ToWindowsPath</c> removes it when the add box gets its pattern, so this removes it
    /// too. Lower case because Windows paths ignore case.
    /// </summary>
    public static string NormalizePath(string path)
    {
        return ToWindowsPath(path).ToLowerInvariant();
    }

    /// <summary>
    /// The form of this path the Windows file API accepts: slashes flipped to backslashes, and
    /// an extended-length <c>\\?\</c> prefix dropped.
    /// </summary>
    public static string ToWindowsPath(string path)
    {
        // Slashes are flipped before the prefix test, so "//?/C:/x.exe" becomes "C:\x.exe".
        var slashed = path.Trim().Replace('/', '\\');

        if (!slashed.StartsWith(LongPathPrefix, StringComparison.Ordinal))
        {
            return slashed;
        }

        return slashed[LongPathPrefix.Length..];
    }

    /// <summary>
    /// Category Cf: the characters Windows accepts in a file name and that nobody can see, like a
    /// right-to-left mark. They stop this test and the Properties dialog meaning the same path.
    /// </summary>
    private static bool IsInvisible(char c)
    {
        return char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.Format;
    }
}
