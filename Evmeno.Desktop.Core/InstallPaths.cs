using System.IO;

namespace Evmeno.Desktop.Core;

/// <summary>Where the protection lives on the protected user's machine.</summary>
public static class InstallPaths
{
    /// <summary>The install directory under Program Files, falling back to
    /// the usual location when the folder lookup yields nothing.</summary>
    public static string Directory
    {
        // GetFolderPath returns an empty string when the folder cannot be resolved, so that case
        // falls back to the fixed path.
        get
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (string.IsNullOrWhiteSpace(pf)) pf = @"C:\Program Files";
            return Path.Combine(pf, "Evmeno", "Guard");
        }
    }
}
