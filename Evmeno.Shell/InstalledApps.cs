namespace Evmeno.Shell;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Evmeno.Desktop.Core;

/// An application for a list to offer a child: one that is installed - a start-menu entry
/// or an uninstall record - or one that is running right now, which a program that is no
/// longer installed is apt to be.
internal static partial class InstalledApps
{
    /// What the tile draws, and what the browser caches.
    private const int IconSize = 32;

    /// Bounds the work: an installation can list a great many.
    private const int MaxEntries = 600;

    /// Room for an image path.
    private const int PathCapacity = 1024;

    /// Programs that start another program, which a shortcut then names in its arguments.
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "rundll32.exe", "mmc.exe",
        "control.exe", "wscript.exe", "cscript.exe", "explorer.exe", "msiexec.exe",
        "conhost.exe", "wt.exe"
    };

    /// Never a choice: the shell, and Evmeno itself.
    private static readonly HashSet<string> NeverOffered = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "evmeno.exe", "evmeno-shell.exe", "cfservice.exe", "msedgewebview2.exe",
        "applicationframehost.exe", "shellexperiencehost.exe", "startmenuexperiencehost.exe",
        "searchhost.exe", "textinputhost.exe", "systemsettings.exe", "lockapp.exe",
        "chrome_proxy.exe", "msedge_proxy.exe"
    };

    private static readonly TimeSpan IndexLifetime = TimeSpan.FromMinutes(2);
    private static readonly object IndexLock = new();

    /// The merged index, and when it was made: enumerating every shortcut on a computer and
    /// decoding one icon for each of them takes seconds.
    private static (DateTime At, IReadOnlyList<PickableApp> Apps)? _index;

    /// Icons are read only for what the index lists, which is bounded - and an executable
    /// does not change under a session.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string?> IconCache = new(StringComparer.OrdinalIgnoreCase);

    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Limited query access is enough to read an image path, and it is granted on more processes
    /// than full query access.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint GwOwner = 4;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr window);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    /// Every application that can be offered, each once: the start menu and the uninstall
    /// records, names them, and the names of what is running say what the others left out.
    /// Cached for two minutes.
    public static IReadOnlyList<PickableApp> List()
    {
        var installed = ReadUninstallKeys();
        var byExe = new Dictionary<string, (string Name, bool Running)>(StringComparer.OrdinalIgnoreCase);
        // The order matters because Merge keeps the first non-empty name. A start-menu name beats
        // an uninstall record's display name, and a running program adds no name.
        foreach (var (name, exe) in StartMenuApps())
        {
            Merge(byExe, exe, name, running: false);
        }

        foreach (var (name, exe) in installed.Icons)
        {
            Merge(byExe, exe, name, running: false);
        }

        foreach (var exe in RunningApps())
        {
            Merge(byExe, exe, name: null, running: true);
        }

        // The same program shows twice when a shortcut and an installer name different files
        // for it - a setup and its installation folder are two keys for one executable.
        // Merged by stored value, after the decoding has narrowed the keys to those that
        // name a program.
        List<PickableApp> apps =
        [
            .. byExe.Take(MaxEntries).AsParallel().Select(pair => Build(pair.Key, pair.Value.Name, pair.Value.Running, installed.Folders))
                .Where(app => app is not null).Select(app => app!).ToList()
                .GroupBy(app => app.Value, StringComparer.OrdinalIgnoreCase).Select(MergeSame)
                .OrderByDescending(app => app.Running)
                .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
        ];
        // List always rebuilds and refreshes the cache; only Describe goes through CurrentIndex
        // and reuses it.
        lock (IndexLock)
        {
            _index = (DateTime.UtcNow, apps);
        }

        return apps;
    }

    /// Each value a rule holds, once, with the name and icon of the program it names where
    /// the index knows that program.
    public static IReadOnlyList<object> Describe(IEnumerable<string> values)
    {
        var apps = CurrentIndex();
        var described = new List<object>();
        // Blank values are skipped, and values differing only in case are described once, under
        // their first spelling.
        foreach (var value in values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var app = Find(apps, value);
            // A value the index does not know keeps itself as its name and has no icon.
            described.Add(new { Value = value, Name = app?.Name ?? value, Icon = app?.Icon });
        }

        return described;
    }

    /// One entry for several that name the same program: an installed one before a running
    /// one, with whatever folder and icon any of them has.
    private static PickableApp MergeSame(IEnumerable<PickableApp> same)
    {
        var all = same.ToList();
        // An installed entry is preferred because its name comes from a shortcut or an uninstall
        // record. all[0] is used when every entry is running; a group is never empty.
        var taken = all.FirstOrDefault(a => !a.Running) ?? all[0];
        return taken with
        {
            Running = all.Any(a => a.Running),
            Folder = taken.Folder ?? all.Select(a => a.Folder).FirstOrDefault(f => f is not null),
            Icon = taken.Icon ?? all.Select(a => a.Icon).FirstOrDefault(i => i is not null)
        };
    }

    /// The cached index while it is fresh, and a new one otherwise.
    private static IReadOnlyList<PickableApp> CurrentIndex()
    {
        lock (IndexLock)
        {
            // A UTC timestamp keeps a local clock change from stretching or cutting the two
            // minutes.
            if (_index is { } cached && DateTime.UtcNow - cached.At < IndexLifetime)
            {
                return cached.Apps;
            }
        }

        // The build runs outside the lock because it takes seconds. Two callers can each build at
        // once, and the later write wins.
        return List();
    }

    private static PickableApp? Find(IReadOnlyList<PickableApp> apps, string value)
    {
        var clean = TimeLimitTarget.Clean(value);
        if (TimeLimitTarget.IsPath(clean))
        {
            return apps.FirstOrDefault(a => a.Exe.Equals(clean, StringComparison.OrdinalIgnoreCase));
        }

        // "notepad" and "notepad.exe" both look for "notepad.exe".
        var file = clean.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? clean : clean + ".exe";
        return apps.FirstOrDefault(a => a.Value.Equals(file, StringComparison.OrdinalIgnoreCase));
    }

    /// A name wins where one is offered, and a program that is running is still running.
    private static void Merge(Dictionary<string, (string Name, bool Running)> byExe, string exe, string? name, bool running)
    {
        if (!IsOfferable(exe))
        {
            return;
        }

        if (byExe.TryGetValue(exe, out var existing))
        {
            byExe[exe] = (existing.Name.Length > 0 ? existing.Name : name ?? "", existing.Running || running);
            return;
        }

        // An empty name means none is known; Build then asks the executable for one.
        byExe[exe] = (name ?? "", running);
    }

    private static bool IsOfferable(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var file = Path.GetFileName(exe);
        // Drops uninstallers such as unins000.exe, which would otherwise appear next to the
        // program they remove.
        if (NeverOffered.Contains(file) || file.Contains("unins", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Shortcuts and uninstall records can outlive the program they name; those are dropped
            // here.
            return File.Exists(exe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// What the uninstall records name: the folders programs were installed into, and the
    /// executables their icons come from.
    private sealed record Installed(IReadOnlyList<string> Folders, IReadOnlyList<(string Name, string Exe)> Icons);

    /// The program a file belongs to, said in a form a limit will match from now on.
    private static PickableApp? Build(string exe, string name, bool running, IReadOnlyList<string> installFolders)
    {
        var value = AppPick.StoredValue(exe);
        // A program with no stored value cannot be matched by a rule, so it is not offered.
        if (value.Length == 0)
        {
            return null;
        }

        var label = name.Length > 0 ? name : DescriptionOf(exe);
        // A separator is appended so "C:\App" does not claim "C:\Application\x.exe".
        var folder = installFolders.FirstOrDefault(f => exe.StartsWith(f.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        return new PickableApp(label, exe, value, AppPick.OfferedFolder(exe, folder), running, IconOf(exe));
    }

    /// The program's own name for itself, where the executable carries one.
    private static string DescriptionOf(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            if (!string.IsNullOrWhiteSpace(info.FileDescription))
            {
                return info.FileDescription.Trim();
            }

            if (!string.IsNullOrWhiteSpace(info.ProductName))
            {
                return info.ProductName.Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return Path.GetFileNameWithoutExtension(exe);
    }

    /// The executable's own icon, small enough to put on a tile - or none at all.
    private static string? IconOf(string exe)
    {
        // During the parallel build, ReadIcon can run twice for one path, and only one result is
        // kept. A null is cached too, so a file without a readable icon is not read again.
        return IconCache.GetOrAdd(exe, ReadIcon);
    }

    private static string? ReadIcon(string exe)
    {
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
            using var bitmap = icon?.ToBitmap();
            if (bitmap is null) return null;
            // Scales to 32 by 32 whatever the source size, without keeping the aspect ratio.
            using var scaled = new System.Drawing.Bitmap(bitmap, new System.Drawing.Size(IconSize, IconSize));
            using var stream = new MemoryStream();
            scaled.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or ExternalException)
        {
            return null;
        }
    }

    /// Every program owning a visible window, which is how a program that runs from wherever
    /// it was unpacked and is never installed or named still gets here - a window that does
    /// not belong to a program Windows can name does not belong to the child either.
    private static IEnumerable<string> RunningApps()
    {
        var pids = new HashSet<uint>();
        // The callback runs on this thread before EnumWindows returns, so pids is complete on the
        // next line.
        EnumWindows((window, _) =>
        {
            // Only visible, titled, unowned windows count. Dialogs and tool windows are owned by a
            // main window, and untitled helper windows are not something a child picks.
            if (IsWindowVisible(window) && GetWindowTextLength(window) > 0 && GetWindow(window, GwOwner) == IntPtr.Zero)
            {
                GetWindowThreadProcessId(window, out var pid);
                pids.Add(pid);
            }
            return true;
        }, IntPtr.Zero);
        // Several processes of one program, such as one per browser tab, give one path.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pid in pids)
        {
            var path = ImagePath(pid);
            if (path is not null && seen.Add(path))
            {
                yield return path;
            }
        }
    }

    /// The executable behind a process id, or nothing - a process which has just exited, or
    /// one this account may not open.
    private static string? ImagePath(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        // Zero when the process has exited or cannot be opened by this account.
        if (process == IntPtr.Zero) return null;
        try
        {
            var buffer = new StringBuilder(PathCapacity);
            var size = buffer.Capacity;
            // On entry, size is the buffer's capacity in characters; on success it is the length
            // written, so only that many characters are read back.
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// Every shortcut in the start menu, to the program it opens.
    private static IEnumerable<(string Name, string Exe)> StartMenuApps()
    {
        var folders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs)
        };
        foreach (var folder in folders.Where(Directory.Exists))
        {
            List<string> links;
            try
            {
                // Materialized inside the try because yield cannot sit in a try with a catch, and
                // enumeration errors appear lazily. One unreadable subfolder skips that whole
                // root.
                links = Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var link in links)
            {
                var (target, arguments) = LinkTarget(link);
                if (target is null)
                {
                    continue;
                }

                // A launcher names what it runs in its arguments.
                if (arguments.Length > 0 && Hosts.Contains(Path.GetFileName(target)))
                {
                    continue;
                }

                yield return (Path.GetFileNameWithoutExtension(link), target);
            }
        }
    }

    /// What a .lnk opens, and how.
    private static (string? Target, string Arguments) LinkTarget(string link)
    {
        object? shell = null;
        try
        {
            shell = new ShellLinkCoClass();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(link, 0);
            var shellLink = (IShellLinkW)shell;
            var path = new StringBuilder(PathCapacity);
            shellLink.GetPath(path, path.Capacity, IntPtr.Zero, 0);
            var args = new StringBuilder(PathCapacity);
            shellLink.GetArguments(args, args.Capacity);
            // Shortcut targets can hold variables such as %ProgramFiles%.
            var target = Environment.ExpandEnvironmentVariables(path.ToString());
            return (target.Length > 0 ? target : null, args.ToString().Trim());
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException or InvalidCastException)
        {
            return (null, "");
        }
        finally
        {
            // Releases each COM object at once instead of leaving one per shortcut to the
            // finalizer.
            if (shell is not null) Marshal.FinalReleaseComObject(shell);
        }
    }

    /// Every installed program known to the machine, for any user on it.
    private static Installed ReadUninstallKeys()
    {
        var folders = new List<string>();
        var icons = new List<(string Name, string Exe)>();
        // 32-bit installers write their records to the 32-bit view, so both views of the machine
        // hive are read, plus the current user's own records.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default)
        })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallKey);
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var entry = uninstall.OpenSubKey(name);
                    // Entries flagged SystemComponent are ones Windows keeps out of its own
                    // program list.
                    if (entry?.GetValue("SystemComponent") is int flag && flag == 1)
                    {
                        continue;
                    }

                    var displayName = entry?.GetValue("DisplayName") as string;
                    var location = entry?.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        folders.Add(location.Trim().Trim('"'));
                    }

                    var exe = IconExe(entry?.GetValue("DisplayIcon") as string);
                    // A record needs both a name and an executable to be offered; a record with
                    // only a folder still helps Build find an install folder.
                    if (!string.IsNullOrWhiteSpace(displayName) && exe is not null)
                    {
                        icons.Add((displayName.Trim(), exe));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // One hive this account may not read - the answer then names what there is
                // to name.
            }
        }
        return new Installed(folders, icons);
    }

    /// An entry's DisplayIcon is an executable with an icon index on the end.
    private static string? IconExe(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var value = displayIcon.Trim();
        var comma = value.LastIndexOf(',');
        // Cuts a trailing icon index only when no backslash follows the last comma.
        // "C:\App\app.exe,0" becomes "C:\App\app.exe", while "C:\A,B\app.exe" is kept whole
        // because its comma is inside the folder name.
        if (comma > 0 && !value[(comma + 1)..].Contains('\\'))
        {
            value = value[..comma];
        }

        // Quotes come off only after the index is cut, since a value can read
        // "\"C:\App\app.exe\",0".
        value = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value : null;
    }

    /// <summary>
    /// The methods are declared in the interface's vtable order, and calls go by slot, so none may
    /// be removed or reordered, even the unused ones. Methods after GetArguments are left out
    /// because nothing calls them.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
    }
}
