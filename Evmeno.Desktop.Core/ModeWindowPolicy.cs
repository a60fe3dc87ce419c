namespace Evmeno.Desktop.Core;

/// <summary>
/// Which windows a running mode closes on sight.
///
/// System processes running from the Windows folder are left alone, except
/// explorer windows that are not the shell's own. The WebView2 runtime is
/// left alone. Everything else is closed unless the mode allows it.
/// </summary>
public static class ModeWindowPolicy
{
    private const string WebViewProcess = "msedgewebview2";

    /// <summary>
    /// Whether the window of the process at <paramref name="imagePath"/> is a
    /// window to close.
    /// </summary>
    /// <param name="imagePath">
    /// Where the process is running from, or empty when unknown.
    /// </param>
    /// <param name="windowClass">The top-level window's class.</param>
    public static bool ShouldClose(
        string imagePath,
        string windowClass,
        IReadOnlySet<string> allowed,
        string windowsDir)
    {
        ArgumentNullException.ThrowIfNull(windowClass);
        ArgumentNullException.ThrowIfNull(allowed);

        // Where it runs from is what decides what it is.
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            // With no known image path nothing can be decided, so the window stays open.
            return false;
        }
        string name = ModeResolver.Normalize(imagePath);
        if (name.Length == 0)
        {
            return false;
        }

        // The OS is left alone, but only where it really is the OS.
        if (SystemProcesses.Contains(name) && IsUnder(imagePath, windowsDir))
        {
            // Shell windows such as the desktop and the taskbar stay open. Any other explorer
            // window, e.g. a folder window, is closed.
            return name == "explorer" && !ExplorerShellClasses.Contains(windowClass);
        }

        // The WebView2 runtime hosts embedded web content and is left alone.
        if (name == WebViewProcess
            && imagePath.Contains(@"\Microsoft\EdgeWebView\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Everything else is closed unless the mode allows it.
        return !ModeApps.Allows(allowed, imagePath);
    }

    private static bool IsUnder(string path, string folder)
    {
        // The trailing separator stops a sibling from matching. With "C:\Windows",
        // "C:\WindowsApps\x.exe" is not under it.
        string trim = folder.TrimEnd('\\') + '\\';
        return path.StartsWith(trim, StringComparison.OrdinalIgnoreCase);
    }

    // Process names the OS runs itself as.
    private static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "dwm", "csrss", "winlogon", "lockapp", "logonui", "consent", "explorer",
        "textinputhost", "startmenuexperiencehost", "searchhost", "searchapp",
        "shellexperiencehost", "shellhost", "ctfmon", "sihost", "securityhealthsystray",
        "runtimebroker",
    };

    // The shell's own windows: the desktop, the taskbar and its overflow.
    private static readonly HashSet<string> ExplorerShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",
        "Windows.UI.Core.CoreWindow", "XamlExplorerHostIslandWindow",
    };
}
