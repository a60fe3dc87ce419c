namespace Evmeno.Desktop.Core;

/// <summary>
/// What a lock mode names: a bare executable name or a full image path.
/// </summary>
public static class ModeApps
{
    /// <summary>
    /// Either separator makes an entry a path.
    /// </summary>
    public static bool IsPath(string entry) => entry.Contains('\\') || entry.Contains('/');

    /// <summary>
    /// Stored lower-case, because Windows sends image paths in whatever case
    /// the file system reports and comparison is exact after folding.
    /// </summary>
    public static string Canonical(string entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Whitespace is trimmed, then surrounding quotes, then whitespace inside them. Example: "
        // \"C:/Apps/Tool\" " becomes c:\apps\tool.exe.
        var trimmed = entry.Trim().Trim('"').Trim();
        if (!IsPath(trimmed))
            return ModeResolver.Normalize(trimmed);
        var path = trimmed.Replace('/', '\\');
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            path += ".exe";
        return path.ToLowerInvariant();
    }

    /// <summary>
    /// A process is allowed when its normalised name or its full image path,
    /// lower-cased, is named.
    /// </summary>
    public static bool Allows(IReadOnlySet<string> allowed, string imagePath)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        if (string.IsNullOrWhiteSpace(imagePath) || allowed.Count == 0)
            return false;
        // allowed must hold Canonical forms. imagePath is lower-cased but its slashes are not
        // converted.
        return allowed.Contains(ModeResolver.Normalize(imagePath))
               || allowed.Contains(imagePath.Trim().ToLowerInvariant());
    }

    /// <summary>What the child is shown for an entry: a path by its normalised name.</summary>
    public static string Label(string entry) => IsPath(entry) ? ModeResolver.Normalize(entry) : entry;

    /// <summary>
    /// What the desktop process launches: a path as given, or a bare name,
    /// which launches as itself with .exe appended.
    /// </summary>
    public static string LaunchTarget(string entry) => IsPath(entry) ? entry : entry + ".exe";
}
