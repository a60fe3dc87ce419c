using System.IO;
using System.Runtime.InteropServices;
using Evmeno.Desktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;
using WinDrawing = System.Drawing;

namespace Evmeno.Shell;

/// <summary>
/// Evmeno desktop shell: a single window that embeds the renderer SPA in WebView2, with context
/// menus, dev tools and new windows turned off.
/// </summary>
public sealed class MainForm : WinForms.Form
{
    /// <summary>
    /// The page is served from this made-up host name, mapped to a local folder below. The
    /// navigation filter also matches on it, so the two must stay in step.
    /// </summary>
    private const string VirtualHost = "app.evmeno.local";

    // Cap on how long the launch cover may stay up if the page never finishes loading, so a
    // broken page can never leave the window looking frozen and unresponsive.
    private const int CoverTimeoutMs = 10000;

    /// <summary>
    /// Set while the cover is up. It lets Uncover run from any of its triggers (first paint,
    /// renderer load, timeout, startup failure) and act only the first time.
    /// </summary>
    private bool _covered;

    private Bridge? _bridge;
    private readonly WebView2 _web = new();

    // The launch cover (a theme-coloured panel shown over the page until it has loaded) and
    // its own safety timeout, so even a page that never loads or paints cannot leave the user
    // facing an unresponsive window.
    private readonly WinForms.Panel _cover = new();
    private readonly WinForms.Timer _coverTimeout = new();

    // The theme is read from its own file, so the window opens in the right colours on the
    // first frame instead of flashing the wrong theme before the page says what it is.
    private readonly ThemeRecord _themeRecord = new(ShellPrefs.Folder);

    // Created before the window and kept alive for its whole life, because the lockdown
    // screens cover monitors that may lack a window of the shell's own. They must stand up and
    // come down with the modes regardless of which monitor this window is on.
    private readonly ModeEnforcer _modes = new(
        new ModeService(SelfBlockStore.DefaultStateDir),
        () => Bridge.CurrentLang());

    public MainForm()
    {
        Text = "Evmeno Desktop";
        Icon = LoadAppIcon();
        ClientSize = new WinDrawing.Size(960, 820);
        StartPosition = WinForms.FormStartPosition.CenterScreen;
        MinimumSize = new WinDrawing.Size(720, 600);

        // The theme is applied before any control is added, so the form, the cover and the
        // WebView2 background all start in the same colour.
        ApplyTheme(ResolveStartupTheme());

        _web.Dock = WinForms.DockStyle.Fill;
        Controls.Add(_web);

        // The cover is added last so it paints over the WebView2, and it keeps its theme
        // colour for as long as it stays up.
        _cover.Dock = WinForms.DockStyle.Fill;
        Controls.Add(_cover);
        // The cover must be the topmost child. If it were placed behind the WebView2, the
        // unpainted page would show through.
        _cover.BringToFront();
        _covered = true;

        // This timer is only started just before the first navigation, so the 10 s count starts
        // there and not at construction.
        _coverTimeout.Interval = CoverTimeoutMs;
        _coverTimeout.Tick += (_, _) => Uncover();

        // Both Load handlers run in order. This one runs until its first await, then the enforcer
        // starts while the WebView2 is still being created, so a running mode is enforced even if
        // the web setup fails.
        Load += async (_, _) =>
        {
            await InitializeAsync();
        };

        Load += (_, _) =>
        {
            _modes.Start();
        };

        // A window hidden during a mode closes once the mode is off.
        _modes.Changed += () =>
        {
            // Close raises FormClosing again, but the mode is now off, so this close is not
            // cancelled.
            if (!Visible && _modes.Current.Kind == ActiveKind.None) Close();
        };

        FormClosing += (_, e) =>
        {
            // Under a lockdown the close button hides rather than closes: the process and the
            // screens are what keeps the mode running, so they must never end early.
            if (_modes.Current.Kind != ActiveKind.None &&
                e.CloseReason == WinForms.CloseReason.UserClosing)
            {
                // Only a close by the user is turned into a hide. Windows shutdown and other close
                // reasons still go through.
                e.Cancel = true;
                Hide();
            }
        };
    }

    // What to paint the first frame with: the local record, else a peek at the WebView2
    // profile's own stored preferences.
    private WindowTheme ResolveStartupTheme()
    {
        // Any failure while reading either theme source falls back to dark rather than stopping
        // the window from opening.
        try
        {
            return StartupTheme.Resolve(
                _themeRecord,
                () => PageThemePeek.FromProfile(ShellPrefs.WebViewData));
        }
        catch (Exception)
        {
            return WindowTheme.Dark;
        }
    }

    // The app's icon, embedded as a managed resource so it travels inside the single
    // self-contained PublishSingleFile executable (no separate files to ship or lose).
    private static WinDrawing.Icon? LoadAppIcon()
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("app-icon.ico");
            // A missing resource yields null, and the form keeps its default icon.
            return stream is null ? null : new WinDrawing.Icon(stream);
        }
        catch (Exception)
        {
            return null; // icon is cosmetic — never fail startup over it
        }
    }

    private void ApplyTheme(WindowTheme theme)
    {
        Rgb bg = WindowThemes.Background(theme);
        WinDrawing.Color color = WinDrawing.Color.FromArgb(bg.R, bg.G, bg.B);
        BackColor = color;
        // The cover is disposed once it is lifted, so later theme changes skip it and touch only
        // the form and the WebView2.
        if (!_cover.IsDisposed) _cover.BackColor = color;
        _web.DefaultBackgroundColor = color;
    }

    private void Uncover()
    {
        if (!_covered) return;
        _covered = false;
        _coverTimeout.Stop();
        // The cover is removed before it is disposed, so the form never keeps a disposed child in
        // its controls.
        Controls.Remove(_cover);
        _cover.Dispose();
    }

    private void UncoverWhenThePageHasLoaded(CoreWebView2 core)
    {
        // Only a navigation to the renderer counts, so some other load the page may start
        // for itself never reveals a half-drawn document.
        ulong? ours = null;
        core.NavigationStarting += (_, e) =>
        {
            // The prefix includes the trailing slash, so a host that only starts with the same
            // name does not match.
            if (e.Uri.StartsWith($"https://{VirtualHost}/", StringComparison.OrdinalIgnoreCase))
                ours = e.NavigationId;
        };
        core.NavigationCompleted += (_, e) =>
        {
            // While ours is still null, no completed navigation matches it, so nothing is revealed
            // before the renderer navigation has begun.
            if (e.NavigationId == ours) Uncover();
        };
    }

    // Pin the page to one colour scheme. It must not read the Windows setting: the setting can
    // disagree with the app's own preference, and a page that follows it assumes a theme for
    // itself, paints the page one way and its form controls and scrollbars the other.
    private static void PinColourScheme(CoreWebView2 core)
    {
        try
        {
            // Light is set on the profile, so every document in this WebView2 sees the same scheme
            // whatever Windows is set to.
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception ex) when (
            ex is NotImplementedException or
                  InvalidCastException or
                  COMException or
                  InvalidOperationException)
        {
            // Older runtime — the page keeps following the OS setting, as before.
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            var userData = ShellPrefs.WebViewData;
            // The data folder must exist before the environment is created on it.
            Directory.CreateDirectory(userData);
            // Passing null picks the installed WebView2 runtime. If it is missing, this throws
            // into the catch below, which reports it.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await _web.EnsureCoreWebView2Async(env);
            CoreWebView2 core = _web.CoreWebView2;

            PinColourScheme(core);

            // The load signals next, so the window never opens blank even if later setup
            // (the bridge, the shim) were to throw.
            UncoverWhenThePageHasLoaded(core);

            // If no renderer can be found, there is nothing to load. The cover is lifted so the
            // error dialog is not left over a blank panel.
            string? root = ResolveRendererRoot();
            if (root == null)
            {
                Uncover();
                WinForms.MessageBox.Show(
                    "The UI build was not found. Build the desktop renderer (pnpm --filter @evmeno/desktop build) first.",
                    "Evmeno", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
                return;
            }

            // Allow grants the page full access to files under root through the virtual host.
            core.SetVirtualHostNameToFolderMapping(
                VirtualHost, root, CoreWebView2HostResourceAccessKind.Allow);

            // The bridge needs the live CoreWebView2, so it can only be built after
            // EnsureCoreWebView2Async.
            _bridge = new Bridge(core, this);

            _bridge.AttachModes(_modes);
            _bridge.StartBroadcasts();

            // Queued to the message loop, so auto-arming runs after this setup has yielded and not
            // in the middle of it. The null check covers the bridge being absent by then.
            _ = BeginInvoke(() => _bridge?.MaybeAutoArm());

            _bridge.ThemeChanged += ApplyTheme;
            // Requests from the shim below carry an increasing seq and a channel. A reply must
            // echo that seq with ok and result or error, and a reply whose seq is not pending is
            // dropped. Events are delivered to every listener of their name; a listener that
            // throws is skipped, and the set is copied first, so unsubscribing during delivery is
            // allowed. The shim installs itself once and freezes window.evmeno.
            core.WebMessageReceived += (_, e) =>
            {
                // First paint, sent by the page: the only signal that it has actually drawn.
                if (PageSignals.IsFirstPaint(e.WebMessageAsJson))
                {
                    Uncover();
                    return;
                }

                // Every message other than the first-paint signal goes to the bridge, including
                // ones that arrive after the cover is already gone.
                _bridge!.OnMessage(e);
            };

            // evmeno.* shim -> postMessage bridge (request/response correlation + event delivery)
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Preload.Script);

            // Hardening and the shim are in place before the first navigation, so the first
            // document already runs under them.
            HardenWebView(core);
            _coverTimeout.Start();
            core.Navigate($"https://{VirtualHost}/index.html");

            // Runs off the UI thread, so an update check never delays the window. Any failure in
            // it is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    // If the self-update reports that it handled the update, the
                    // installed-component check is skipped.
                    if (await SelfUpdate.CheckAndApplyAsync(relaunch: true)) return;
                    GuardianArm.UpdateInstalledIfNewer(SelfUpdate.OwnVersionCode);
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception ex)
        {
            // A startup failure must not leave the cover up behind the error dialog.
            Uncover();
            WinForms.MessageBox.Show(
                "Could not start the WebView2 runtime.\n\n" + ex.Message +
                "\n\nIf this persists, the Microsoft Edge WebView2 Runtime may need installing.",
                "Evmeno", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
        }
    }

    // Lock down the webview against every route the SPA could use to reach the wider system.
    private static void HardenWebView(CoreWebView2 core)
    {
        CoreWebView2Settings s = core.Settings;
        // These switches take effect on the next navigation, which is why they are set before
        // Navigate is called.
        s.AreDefaultContextMenusEnabled = false; // no page↔IPC↔OS bounce surface
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.AreDevToolsEnabled = false; // no F12 path from the renderer into the bridge

        // Never open new windows (popups, target="_blank", window.open) — the SPA is single-view
        core.NewWindowRequested += (_, e) =>
        {
            // Handled is set before anything else, so no WebView2 popup window is ever created,
            // even when opening the link fails.
            e.Handled = true;
            // Only https links are handed to the default browser; any other scheme is dropped
            // without opening anything.
            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
                }
                catch
                {
                    /* best-effort open in default browser */
                }
            }
        };
    }

    // Where the renderer is served from: beside the executable, else a built renderer found by
    // walking up from it, else the assets embedded in the executable.
    private static string? ResolveRendererRoot()
    {
        // 1st: deployed beside the executable (installed/standalone layout).
        string beside = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        // The folder counts only if it contains index.html. An empty or partial wwwroot falls
        // through to the next source.
        if (File.Exists(Path.Combine(beside, "index.html"))) return beside;

        // 2nd: walk up from the executable for a `windows\desktop` project that carries its
        // own built renderer — dev convenience only.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            // The loop ends at the drive root, where Parent is null. The nearest matching ancestor
            // wins.
            string candidate = Path.Combine(dir.FullName, "windows", "desktop", "dist", "renderer");
            if (File.Exists(Path.Combine(candidate, "index.html"))) return candidate;
        }

        // Fallback: assets extracted from the executable.
        return EmbeddedAssets.ExtractWwwroot();
    }
}
