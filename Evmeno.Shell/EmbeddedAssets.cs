using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace Evmeno.Shell;

/// <summary>
/// The front end is bundled into the exe as a zip and unpacked into %LOCALAPPDATA%, then handed
/// to WebView2 as an ordinary folder. The unpack is keyed on a hash of the archive's bytes, not a
/// flat "already extracted" flag, so shipping an update picks a new folder and the old ones are
/// pruned.
/// </summary>
public static class EmbeddedAssets
{
    /// <summary>
    /// Where bundled assets are unpacked. Writable without admin, unlike next to the exe.
    /// </summary>
    private static string CacheRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evmeno", "Shell");

    /// <summary>
    /// Extracts the bundled wwwroot and returns the folder it was unpacked into, or null if this
    /// exe build doesn't carry one.
    /// </summary>
    public static string? ExtractWwwroot()
    {
        using Stream? archive = Assembly.GetExecutingAssembly().GetManifestResourceStream("wwwroot.zip");
        if (archive == null)
        {
            return null;
        }

        // The folder is named after the first 8 bytes of the archive's SHA-256 in hex, for example
        // www\3FA2C0D19B7E4A60, so only an archive with the same bytes reuses that folder.
        string versionDir = Path.Combine(CacheRoot, "www", Convert.ToHexString(SHA256.HashData(archive), 0, 8));
        archive.Position = 0;
        // index.html also serves as the completeness marker. It is checked before and after
        // extracting, and removed after a failure.
        string marker = Path.Combine(versionDir, "index.html");

        // Sweep siblings always, not just on a fresh extract: every build with a different archive
        // lands in a new directory, and the old ones would otherwise turn into dead weight.
        PruneSiblingsExcept(Path.Combine(CacheRoot, "www"), versionDir);

        // If the marker is present, an earlier run finished this extract, so the folder is reused
        // without reading the archive.
        if (File.Exists(marker))
        {
            return versionDir;
        }

        try
        {
            // A folder without the marker is left over from an extract that didn't finish. It is
            // cleared so its stale files don't mix with the new ones.
            if (Directory.Exists(versionDir))
            {
                Directory.Delete(versionDir, recursive: true);
            }

            Directory.CreateDirectory(versionDir);
            using var archiveReader = new ZipArchive(archive, ZipArchiveMode.Read);
            archiveReader.ExtractToDirectory(versionDir, overwriteFiles: true);
            // An archive that lacks index.html gives null even though its other files were
            // written.
            return File.Exists(marker) ? versionDir : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A failure part-way leaves the folder incomplete, even when index.html made it out. The
            // marker is removed so a later run extracts again, and the caller gets null.
            try
            {
                File.Delete(marker);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // Left in place; nothing more can be done from here.
            }

            return null;
        }
    }

    /// <summary>
    /// Unpacks the guardian executable this build carries to a versioned cache folder and returns
    /// the path WITHOUT launching it, or null when this build carries none.
    /// </summary>
    public static string? ExtractGuardian()
    {
        using Stream? executable = Assembly.GetExecutingAssembly().GetManifestResourceStream("CFService.exe");
        if (executable == null)
        {
            return null;
        }

        string versionDir = Path.Combine(CacheRoot, "guardian", Convert.ToHexString(SHA256.HashData(executable), 0, 8));
        executable.Position = 0;
        string path = Path.Combine(versionDir, "CFService.exe");
        PruneSiblingsExcept(Path.Combine(CacheRoot, "guardian"), versionDir);
        // The length check catches a copy that was cut short. Such a copy sits in the right folder
        // but is smaller than the resource.
        if (File.Exists(path) && new FileInfo(path).Length == executable.Length)
        {
            return path;
        }

        try
        {
            Directory.CreateDirectory(versionDir);
            // File.Create truncates any short copy that the check above rejected.
            using var output = File.Create(path);
            executable.CopyTo(output);
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Writing fails if the existing file is locked, for example while that copy is
            // running. In that case the file already on disk is returned when it is whole; a copy
            // cut short part-way is not.
            return File.Exists(path) && new FileInfo(path).Length == executable.Length ? path : null;
        }
    }

    /// <summary>
    /// First guardian build that updates itself on deploy, so an installed copy at or above it is
    /// never reported as stale.
    /// </summary>
    private static readonly Version FirstSelfUpdatingGuardian = new(15, 0);

    /// <summary>
    /// Whether a guardian build newer than the one at <paramref name="installedPath"/> is now
    /// bundled, i.e. the installed one is stale. Installed builds from
    /// <see cref="FirstSelfUpdatingGuardian"/> on upgrade themselves and are never stale here.
    /// </summary>
    public static bool GuardianNeedsUpdate(string installedPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installedPath);

        try
        {
            // This only tests whether the resource is present. The stream is disposed before
            // ExtractGuardian opens its own.
            using (Stream? bundledStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CFService.exe"))
            {
                if (bundledStream == null)
                {
                    return false; // no bundled guardian -- nothing ships to update to
                }
            }

            if (!File.Exists(installedPath))
            {
                return false; // not armed at all -- that's ARMING, not updating
            }

            // The image compared is the one Arm deploys.
            string? bundledPath = GuardianArm.BundledExePath();
            if (bundledPath == null)
            {
                return false;
            }

            Version? installed = ReadFileVersion(installedPath);
            Version? bundled = ReadFileVersion(bundledPath);
            if (installed == null || bundled == null)
            {
                return false; // can't tell; don't guess here
            }

            if (installed >= FirstSelfUpdatingGuardian)
            {
                // It upgrades itself. Not stale.
                return false;
            }

            // Equal versions do not count as stale.
            return bundled > installed;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false; // a probing failure should never itself produce the warning it might hide
        }
    }

    /// <summary>
    /// Removes every sibling of <paramref name="keep"/> under <paramref name="parent"/>. Best
    /// effort: a sibling that's locked or read-only just survives until a run where it isn't.
    /// </summary>
    private static void PruneSiblingsExcept(string parent, string keep)
    {
        try
        {
            if (!Directory.Exists(parent))
            {
                return;
            }

            string kept = Path.GetFullPath(keep);
            foreach (string sibling in Directory.EnumerateDirectories(parent))
            {
                // Full paths are compared case-insensitively, so the kept folder survives even if
                // it is spelled with different casing or as a relative path.
                if (string.Equals(Path.GetFullPath(sibling), kept, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(sibling, recursive: true);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // Still in use; a later run retries.
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Enumerating failed. Leave it; a later run will sweep what's left.
        }
    }

    private static Version? ReadFileVersion(string path)
    {
        try
        {
            return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out Version? version)
                ? version
                : null; // no parseable FileVersion at all
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
