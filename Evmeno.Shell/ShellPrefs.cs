namespace Evmeno.Shell;

using System;
using System.IO;

/// <summary>
/// Folder conventions: the shell's local data folder under LocalApplicationData, and the WebView2 user-data
/// folder inside it (kept apart from the app folder).
/// </summary>
internal static class ShellPrefs
{
    /// <summary>
    /// Fixed once per process under LocalApplicationData, outside the app folder, so an EXE swap
    /// never touches it.
    /// </summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvmenoDesktop");

    /// <summary>
    /// The WebView2 profile lives here, so it survives replacing the executable.
    /// </summary>
    public static string WebViewData { get; } = Path.Combine(Folder, "WebView2");
}
