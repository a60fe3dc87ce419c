/*
 * Records a one-time notice with a marker file in the state folder, where the file's existence
 * means done. Owed is true only after a stop by expiry while no marker exists.
 */
namespace Evmeno.Desktop.Core;

/// <summary>
/// The voluntary donation the app leaves behind once the timer's done, and the flag that records whether
/// we've left it.
/// </summary>
public static class SupportNotice
{
    public const string FileName = "support-notice-v1.txt";

    public static string PathIn(string stateDir) => Path.Combine(stateDir, FileName);

    public static bool IsDone(string stateDir)
    {
        try
        {
            return File.Exists(PathIn(stateDir));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A failed check counts as not done, so Owed reports the notice as owed again.
            return false;
        }
    }

    public static bool MarkDone(string stateDir)
    {
        try
        {
            if (!Directory.Exists(stateDir))
            {
                // The folder is never created here, so the marker is only written into an existing
                // state folder.
                return false;
            }

            var path = PathIn(stateDir);
            var now  = DateTimeOffset.UtcNow;
            File.WriteAllText(path, now.ToString("O"));

            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public static bool Owed(bool stoppedByExpiry, string stateDir)
    {
        return stoppedByExpiry && !IsDone(stateDir);
    }
}
