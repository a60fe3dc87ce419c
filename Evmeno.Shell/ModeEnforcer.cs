using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Evmeno.Desktop.Core;
using WinForms = System.Windows.Forms;

namespace Evmeno.Shell;

/// <summary>
/// Makes the user's mode (a focus mode, blocklists or a lockdown) visible and enforcible:
/// polls the active mode, puts the black screens (one per monitor) in front of everything while
/// a mode is on, and closes the windows of apps the mode does not allow.
/// </summary>
internal sealed class ModeEnforcer : IDisposable
{
    private readonly ModeService _modes;
    private readonly Func<string> _lang;

    // Re-reads the active mode, applies it, and keeps asking apps that are open to close —
    // one that opens mid-session must not get away with it.
    private readonly WinForms.Timer _tick = new() { Interval = 1000 };

    /// <summary>
    /// One screen per monitor, kept in the same order as Screen.AllScreens when they were built.
    /// </summary>
    private readonly List<ModeScreen> _screens = [];

    // Never more than one close per running process: after this long the process is killed, so
    // something that cannot be closed in the user's way cannot block the mode either.
    private static readonly TimeSpan KillAfter = TimeSpan.FromSeconds(3);

    // A launch the user just chose: the screens lift only while an allowed process that is not
    // this one is in front, and this bridges the moment between the launch and that window
    // coming forward — without it the screens could come back down on the app being opened
    // while it is still loading.
    private static readonly TimeSpan LaunchGrace = TimeSpan.FromSeconds(8);
    /// <summary>
    /// MinValue means no grace is running.
    /// </summary>
    private DateTime _launchGraceUntil = DateTime.MinValue;

    public event Action? Changed;

    public ModeEnforcer(ModeService modes, Func<string> lang)
    {
        _modes = modes;
        _lang = lang;
        _tick.Tick += (_, _) => Tick();
    }

    // What is on right now.
    public ActiveMode Current => _current;

    private ActiveMode _current = ActiveMode.Off;

    public void Start()
    {
        // One tick runs at once, so a mode that is already active is enforced before the first
        // timer interval passes.
        Tick();
        _tick.Start();
    }

    // Applies the current mode at once instead of waiting for the next tick.
    public void Refresh() => Tick();

    private void Tick()
    {
        // The facility being paused cancels the blocking for as long as it lasts; the mode
        // itself is untouched, so resuming brings the screens straight back.
        if (DateTime.UtcNow - _lastPauseCheck > PauseCheckEvery)
        {
            _lastPauseCheck = DateTime.UtcNow;
            // Fire-and-forget, at most once per 10 s. The new pause state only applies from the
            // next tick, and a null status counts as not paused.
            _ = CheckPauseAsync();
        }

        ActiveMode active;
        try
        {
            active = _paused ? ActiveMode.Off : _modes.Active();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A bad record must not lock the user in: what it records no longer applies.
            active = ActiveMode.Off;
        }

        // Change notifications are skipped until the mode, its kind or its end has moved.
        bool changed = active.Kind != _current.Kind ||
            active.ModeId != _current.ModeId ||
            active.EndsAtMs != _current.EndsAtMs;
        // _current is updated before Changed fires, so handlers that read Current see the new
        // state.
        _current = active;

        if (active.Kind == ActiveKind.None)
        {
            CloseScreens();
            // Close requests are forgotten when no mode is on, so the next mode starts every
            // process with a fresh close request.
            _asked.Clear();
        }
        else
        {
            ShowScreens(active);
            CloseForeignWindows(active.AllowedApps);
            KeepScreenInFront(active);
        }

        if (changed) Changed?.Invoke();
    }

    private void ShowScreens(ActiveMode active)
    {
        // Screens are rebuilt only when the monitor count changes; otherwise the existing ones are
        // re-rendered each tick.
        WinForms.Screen[] found = WinForms.Screen.AllScreens;

        // The set of monitors can change under us (a docking station coming and going): rebuild
        // rather than leaving a monitor black-boxed by a screen sized for another one.
        if (_screens.Count != found.Length)
        {
            CloseScreens();
            foreach (WinForms.Screen s in found)
            {
                // The primary monitor hosts the main screen.
                var screen = new ModeScreen(s, isHost: s.Primary, _lang(), this);
                _screens.Add(screen);
                screen.Show();
            }
        }

        foreach (ModeScreen screen in _screens) screen.Render(active);
    }

    private void CloseScreens()
    {
        foreach (ModeScreen screen in _screens) screen.CloseForGood();
        _screens.Clear();
    }

    // The screen may never sit over an app the mode lets run, or the user would be locked out
    // of the very thing the exception exists for. Some window always counts as foreground, so
    // this works from what is actually in front: only a process the mode allows is let
    // through — not an arbitrary program the user switched to.
    private void KeepScreenInFront(ActiveMode active)
    {
        bool allowedAppInFront = false;
        // Only a focus mode ever lifts the screens; for every other kind they stay in front. During
        // a launch grace they are lifted without looking at the foreground window.
        if (active.Kind == ActiveKind.Focus && DateTime.UtcNow < _launchGraceUntil)
        {
            allowedAppInFront = true;
        }
        else if (active.Kind == ActiveKind.Focus)
        {
            IntPtr fg = GetForegroundWindow();
            if (fg != IntPtr.Zero)
            {
                GetWindowThreadProcessId(fg, out uint processId);
                string? image = ImagePath(processId);
                // The shell's own window being in front never lifts the screens, even if the
                // mode's list would allow it.
                allowedAppInFront = processId != _ownPid &&
                    ModeApps.Allows(active.AllowedApps, image);
            }
        }

        foreach (ModeScreen screen in _screens) screen.SetInFront(!allowedAppInFront);
    }

    // A launch the user chose on a screen: the screens are lifted first so they never cover
    // what was just opened. A launch that cannot start puts them back up at once rather than
    // waiting out the grace.
    public void Launch(string app)
    {
        foreach (ModeScreen screen in _screens) screen.SetInFront(false);
        // The grace begins before the launch, so the next tick does not drop the screens while the
        // process starts.
        _launchGraceUntil = DateTime.UtcNow + LaunchGrace;

        try
        {
            Process.Start(new ProcessStartInfo(ModeApps.LaunchTarget(app)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The grace is cancelled, so the next tick judges the screens from the real foreground
            // window.
            _launchGraceUntil = DateTime.MinValue;
            foreach (ModeScreen screen in _screens) screen.SetInFront(true);
        }
    }

    public Task<bool> StopAsync()
    {
        ModeChange result = _modes.Stop(false);
        // The change is applied at once, so the screens come down without waiting for the timer.
        Tick();

        // Reports whether the stop produced a new state.
        return Task.FromResult(result.State is not null);
    }

    private bool _paused;
    private DateTime _lastPauseCheck = DateTime.MinValue;
    private static readonly TimeSpan PauseCheckEvery = TimeSpan.FromSeconds(10);

    private async Task CheckPauseAsync()
    {
        JsonElement? status = await GuardianPipe.StatusAsync();
        _paused = status is { } s &&
            s.TryGetProperty("paused", out JsonElement p) &&
            p.ValueKind == JsonValueKind.True;
    }

    // When each process was first asked to close.
    private readonly Dictionary<uint, DateTime> _asked = [];
    private readonly int _ownPid = Environment.ProcessId;

    // Passed to the window policy so programs under the Windows folder can be told apart.
    private readonly string _windowsDir =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private void CloseForeignWindows(IReadOnlySet<string> allowed)
    {
        var seen = new HashSet<uint>();

        EnumWindows((hwnd, _) =>
        {
            // Invisible windows and owned windows (dialogs and the like, which close with their
            // owner) are skipped. Only visible top-level windows are considered.
            if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != IntPtr.Zero) return true;
            if ((GetWindowLongPtr(hwnd, GwlExStyle).ToInt64() & WsExToolWindow) != 0) return true;

            // Hidden surfaces that a lockdown must not reset: cloaked UWP/system widgets, and
            // windows living on another virtual desktop.
            if (IsCloaked(hwnd)) return true;

            GetWindowThreadProcessId(hwnd, out uint pid);
            // pid 0 means the window's process could not be read.
            if (pid == 0 || pid == _ownPid) return true;

            string className = ClassOf(hwnd);
            if (!ModeWindowPolicy.ShouldClose(ImagePath(pid), className, allowed, _windowsDir))
                return true;

            seen.Add(pid);
            // WM_CLOSE is posted, not sent, so an app that does not respond cannot stall the tick.
            // It is posted only once per process, to the first of its windows found. With 1 s
            // ticks, a process asked at t=0 is killed on the first tick after 3 s, at about t=4 s.
            if (!_asked.TryGetValue(pid, out DateTime asked))
            {
                _asked[pid] = DateTime.UtcNow;
                PostMessage(hwnd, WmClose, IntPtr.Zero, IntPtr.Zero);
            }
            else if (DateTime.UtcNow - asked > KillAfter)
            {
                TryKill(pid);
            }

            return true;
        }, IntPtr.Zero);

        // A process that is gone gets its clock reset, so one that restarts is asked to close
        // again rather than inheriting a stale deadline.
        foreach (uint pid in _asked.Keys.Where(p => !seen.Contains(p)).ToList()) _asked.Remove(pid);
    }

    private static void TryKill(uint pid)
    {
        try
        {
            using Process p = Process.GetProcessById((int)pid);
            // Kill() ends only this process, not its children.
            p.Kill();
        }
        catch (Exception ex) when (
            ex is ArgumentException or
                  InvalidOperationException or
                  System.ComponentModel.Win32Exception or
                  NotSupportedException)
        {
            // Gone already, or not killable (System, protected processes).
        }
    }

    private static string? ImagePath(uint pid)
    {
        IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            // size goes in as the buffer capacity (1024) and comes back as the number of
            // characters written.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // An image path that cannot be read, for example from a protected process, gives null.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }
    // ---- Win32 -------------------------------------------------------------

    private const uint WmClose = 0x0010;
    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const long WsExToolWindow = 0x80;
    private const int DwmwaCloaked = 14;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);

    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder path, ref int size);

    private static string ClassOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(256);
        // An empty name is returned when the class cannot be read.
        return GetClassName(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    private static bool IsCloaked(IntPtr hwnd) =>
        DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0;

    public void Dispose()
    {
        // The timer is disposed first, so no tick can rebuild screens after they are closed.
        _tick.Dispose();
        CloseScreens();
    }
}
