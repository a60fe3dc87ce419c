using System.ComponentModel; // Win32Exception (cancelled-UAC detection)
using System.Diagnostics;
using System.Globalization; // InvariantCulture (marker files)
using Evmeno.Desktop.Core;

namespace Evmeno.Shell;

/// <summary>
/// Elevates and runs the guardian's own <c>--deploy</c> or <c>--uninstall</c>.
/// </summary>
public static class GuardianArm
{
    /// <summary>Win32 ERROR_CANCELLED: the user dismissed the UAC prompt.</summary>
    private const int ErrorCancelled = 1223;

    public const string GuardianExeName = "CFService.exe";

    public enum Result
    {
        /// <summary>The elevated process exited 0.</summary>
        Armed,

        /// <summary>The user clicked No at UAC. Not an error.</summary>
        Declined,

        /// <summary>No guardian image, the elevated process wouldn't start, or it exited non-zero.</summary>
        Failed,
    }

    /// <summary>
    /// The guardian image to run: the one next to the loaded shell binary first, else the one
    /// unpacked from this build's own bundle. Null when neither exists.
    /// </summary>
    public static string? BundledExePath()
    {
        // A copy beside the shell always wins over the bundled one. No version check is made
        // between them.
        string sibling = Path.Combine(AppContext.BaseDirectory, GuardianExeName);
        if (File.Exists(sibling))
        {
            return sibling;
        }

        return EmbeddedAssets.ExtractGuardian(); // null when this build carries none
    }

    /// <summary>
    /// Reading this can unpack the guardian into the cache as a side effect.
    /// </summary>
    public static bool BundledExists => BundledExePath() != null;

    /// <summary>
    /// Arms the bundled guardian when the installed one is stale
    /// (<see cref="EmbeddedAssets.GuardianNeedsUpdate"/>); null when there is nothing to update.
    /// </summary>
    public static Result? UpdateInstalledIfStale()
    {
        return EmbeddedAssets.GuardianNeedsUpdate(InstalledExePath)
            ? Arm()
            : null;
    }

    /// <summary>
    /// Refreshes the installed guardian iff this build is newer than the last build that ran the
    /// update. The marker is written unless the update failed, so a failed update is offered again
    /// on the next launch.
    /// </summary>
    public static void UpdateInstalledIfNewer(int appVersionCode)
    {
        // The marker holds the last app version code that finished this step, or 0 when there is
        // none. For example, with a marker of 41, app code 42 runs the update and 41 skips it.
        if (appVersionCode <= ReadDeployMarker())
        {
            return;
        }

        // Declined and "nothing stale" (null) both record the marker, so a UAC refusal isn't asked
        // again until a newer app version. Only Failed is retried next launch.
        if (UpdateInstalledIfStale() is Result.Armed or Result.Declined or null)
        {
            WriteDeployMarker(appVersionCode);
        }
    }

    private static string DeployMarkerPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmenoDesktop", "guardian-deployed.txt");

    private static int ReadDeployMarker()
    {
        try
        {
            // Unparseable content also reads as 0, so a corrupt marker sends the update again.
            return int.TryParse(File.ReadAllText(DeployMarkerPath).Trim(), out int code) ? code : 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException)
        {
            return 0; // never deployed from here; the update is the correct default
        }
    }

    private static void WriteDeployMarker(int appVersionCode)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DeployMarkerPath)!);
            File.WriteAllText(DeployMarkerPath, appVersionCode.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Worst case this build is offered once more. Bounded either way.
        }
    }

    private static string AutoArmDeclinedPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmenoDesktop", "auto-arm-declined.txt");

    /// <summary>Whether the user declined an automatic arm within <see cref="AutoArmQuietAfterDecline"/>.</summary>
    public static bool AutoArmRecentlyDeclined()
    {
        try
        {
            // The quiet window is measured from the file's last write time, not its content. For
            // example, a decline at 09:00 UTC stays quiet until 09:00 UTC the next day.
            return File.Exists(AutoArmDeclinedPath)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(AutoArmDeclinedPath) < AutoArmQuietAfterDecline;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Records that the user declined an automatic arm just now.</summary>
    public static void RecordAutoArmDeclined()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AutoArmDeclinedPath)!);
            // The timestamp text is only informational. Only the write time is read back.
            File.WriteAllText(AutoArmDeclinedPath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Worst case the offer comes back sooner.
        }
    }

    /// <summary>How long automatic arming stays quiet after the user declined it.</summary>
    private static readonly TimeSpan AutoArmQuietAfterDecline = TimeSpan.FromDays(1);

    /// <summary>Where the installed guardian lives.</summary>
    public static string InstalledExePath => Path.Combine(InstallPaths.Directory, GuardianExeName);

    /// <summary>
    /// Elevates the image from <see cref="BundledExePath"/> to run <c>--deploy</c> and waits for it.
    /// </summary>
    public static Result Arm()
    {
        string? path = BundledExePath();
        if (path == null)
        {
            return Result.Failed;
        }

        try
        {
            // The runas verb raises the UAC prompt, and it takes effect only with UseShellExecute
            // set to true.
            var startInfo = new ProcessStartInfo(path, "--deploy")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            };

            using (Process? process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return Result.Failed;
                }

                // This blocks the caller, with no timeout, until the elevated process exits.
                process.WaitForExit();
                // Only exit code 0 counts as success. Any other code maps to Failed, and the code
                // itself is not kept.
                return process.ExitCode == 0 ? Result.Armed : Result.Failed;
            }
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            return Result.Declined; // UAC prompt dismissed
        }
        catch (Win32Exception)
        {
            return Result.Failed;
        }
        catch (InvalidOperationException)
        {
            return Result.Failed;
        }
    }

    /// <summary>
    /// Elevates the guardian to run <c>--uninstall</c>: the installed copy when present, else the
    /// bundled one.
    /// </summary>
    public static Result Uninstall()
    {
        // If neither copy exists, the installed path is still used. Process.Start then throws and
        // the result is Failed.
        string source = File.Exists(InstalledExePath)
            ? InstalledExePath
            : BundledExePath() ?? InstalledExePath;

        try
        {
            var startInfo = new ProcessStartInfo(source, "--uninstall")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            };

            using (Process? process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return Result.Failed;
                }

                process.WaitForExit();
                // This shares Result with Arm, so Armed here means the uninstall exited 0.
                return process.ExitCode == 0 ? Result.Armed : Result.Failed;
            }
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ErrorCancelled)
        {
            return Result.Declined;
        }
        catch (Win32Exception)
        {
            return Result.Failed;
        }
        catch (InvalidOperationException)
        {
            return Result.Failed;
        }
    }
}
