namespace Evmeno.Desktop.Core;

/// <summary>
/// Decides whether a program that is opening is the program the command has seen before, or a
/// different program set up in the same place.
///
/// Under Program Files, Program Files (x86), WindowsApps and ProgramData, and under the install
/// folders of a profile (AppData\Local\Programs, AppData\Local\Microsoft\WindowsApps,
/// AppData\Local and AppData\Roaming), programs are grouped by the first folder below the base.
/// Under a profile's temp, Downloads, Desktop and Documents folders every program keeps its own
/// path.
/// </summary>
public static class ProgramRoots
{
    // Always known, because they belong to the machine rather than to whoever is signed in.
    private static readonly string[] MachineBases =
    [
        @"c:\program files\windowsapps",
        @"c:\program files (x86)",
        @"c:\program files",
        @"c:\programdata",
    ];

    /// <summary>Folders under <c>%USERPROFILE%</c> whose contents you get by installing, not by signing in.</summary>
    private static readonly string[] ProfileBases =
    [
        @"appdata\local\programs",
        @"appdata\local\microsoft\windowsapps",
        @"appdata\local",
        @"appdata\roaming",
    ];

    /// <summary>
    /// Profile folders that are never an install, so every program under them keeps its own path,
    /// even where one of the bases above would otherwise cover it.
    /// </summary>
    private static readonly string[] OwnRootProfileFolders =
    [
        @"appdata\local\temp",
        @"downloads",
        @"desktop",
        @"documents",
    ];

    /// <summary>
    /// The folder that stands for every program installed alongside this one, the path itself
    /// where there is no such folder, or null for a path that is not a drive path or lies under
    /// Windows.
    /// </summary>
    public static string? RootOf(string? exePath)
    {
        if ( string.IsNullOrWhiteSpace(exePath) ) return null;

        // Paths here are lower cased, so that one ordinal comparison holds regardless of capitalisation.
        string path = TimeLimitTarget.NormalizePath(exePath.Trim());

        // A drive letter, a colon, a backslash and at least one more character are required, so
        // UNC paths and a bare "c:\" give null.
        if ( path.Length < 4 || path[1] != ':' || path[2] != '\\' ) return null;

        if ( path.StartsWith(@"c:\windows\", StringComparison.Ordinal) ) return null;

        // WindowsApps must come before Program Files, which contains it. Otherwise every package
        // would share the root c:\program files\windowsapps.
        foreach ( string machine in MachineBases )
        {
            string? first = FirstChild(path, machine);
            if ( first is null ) continue;
            // WindowsApps holds a folder per package version, so every version of one package
            // is brought to the same root.
            return machine.EndsWith(@"\windowsapps", StringComparison.Ordinal) ? PackageRoot(first) : first;
        }

        const string ProfilePrefix = @"c:\users\";
        if ( path.StartsWith(ProfilePrefix, StringComparison.Ordinal) )
        {
            int separator = path.IndexOf('\\', ProfilePrefix.Length);
            if ( separator < 0 ) return null;

            string profile = path[..separator];
            // Own folders are checked before the bases. Otherwise everything in appdata\local\temp
            // would share the single root appdata\local\temp.
            foreach ( string own in OwnRootProfileFolders )
                if ( path.StartsWith($@"{profile}\{own}\", StringComparison.Ordinal) ) return path;

            // The deeper bases come before appdata\local, or every program under
            // appdata\local\programs would root at ...\programs.
            foreach ( string folder in ProfileBases )
            {
                string? first = FirstChild(path, $@"{profile}\{folder}");
                if ( first is not null ) return first;
            }
        }
        // A path outside every base is its own root.
        return path;
    }

    /// <summary>Every folder a root can sit directly under, for the machine and the given profiles.</summary>
    public static IEnumerable<string> SeedBases(IEnumerable<string> profiles)
    {
        foreach ( string machine in MachineBases ) yield return machine;
        foreach ( string profile in profiles )
            foreach ( string folder in ProfileBases )
                yield return Path.Combine(profile, folder).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps the part of a WindowsApps folder name before the first <c>_</c> and the part from the
    /// last <c>__</c> on, dropping the version and architecture in between, so that every version
    /// of one package names the same root.
    ///
    /// A name that does not read that way is left as it was rather than guessed at.
    /// </summary>
    public static string PackageRoot(string folder)
    {
        int slash = folder.LastIndexOf('\\');
        string leaf = folder[(slash + 1)..];

        int firstUnderscore = leaf.IndexOf('_');
        int lastDouble = leaf.LastIndexOf("__", StringComparison.Ordinal);

        // Not a package folder name: left as it was.
        if ( firstUnderscore <= 0 || lastDouble <= firstUnderscore ) return folder;

        return folder[..(slash + 1)] + leaf[..firstUnderscore] + leaf[lastDouble..];
    }

    /// <summary>
    /// The folder directly under <paramref name="folder"/> that the path lies in, the path itself
    /// when it sits directly in that folder, or null when it is not under it.
    /// </summary>
    private static string? FirstChild(string path, string folder)
    {
        // The trailing separator stops "c:\program files" from matching "c:\program files
        // (x86)\...".
        string prefix = folder + '\\';
        if ( !path.StartsWith(prefix, StringComparison.Ordinal) ) return null;

        int end = path.IndexOf('\\', prefix.Length);
        // A file directly in the base is its own root.
        return end < 0 ? path : path[..end];
    }
}
