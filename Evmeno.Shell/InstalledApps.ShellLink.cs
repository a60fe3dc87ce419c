using System.Runtime.InteropServices;

namespace Evmeno.Shell;

internal static partial class InstalledApps
{
    /// <summary>
    /// The Windows shell link object (CLSID_ShellLink). An instance is cast to
    /// <see cref="IShellLinkW"/> and to <c>IPersistFile</c> to read a shortcut.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLinkCoClass;
}
