using Evmeno.Desktop.Core;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Evmeno.Shell;

/// <summary>
/// The black screen a running mode puts over one monitor. The host screen (the primary monitor)
/// shows the mode, the time left, a button for each app the mode allows and a way to end the
/// session; the others are plain black. It cannot be closed by the user: only
/// <see cref="CloseForGood"/> takes it down.
/// </summary>
internal sealed class ModeScreen : WinForms.Form
{
    private readonly ModeEnforcer _owner;
    private readonly bool _isHost;
    private readonly bool _english;
    private readonly WinForms.Label _title = new();
    private readonly WinForms.Label _remaining = new();
    private readonly WinForms.FlowLayoutPanel _apps = new();
    private readonly WinForms.Button _stop = new();

    /// <summary>The allowed apps the buttons were made for, so a render only rebuilds them when
    /// the set itself changes.</summary>
    private HashSet<string>? _shownApps;

    private bool _closingForGood;

    public ModeScreen(WinForms.Screen screen, bool isHost, string lang, ModeEnforcer owner)
    {
        _owner = owner;
        _isHost = isHost;
        _english = lang == "en";

        FormBorderStyle = WinForms.FormBorderStyle.None;
        StartPosition = WinForms.FormStartPosition.Manual;
        Bounds = screen.Bounds;
        BackColor = WinDrawing.Color.Black;
        ForeColor = WinDrawing.Color.White;
        ShowInTaskbar = false;
        TopMost = true;
        RightToLeft = _english ? WinForms.RightToLeft.No : WinForms.RightToLeft.Yes;

        // Windows shutting down still goes through; every other close waits for CloseForGood.
        FormClosing += (_, e) =>
        {
            if (!_closingForGood && e.CloseReason != WinForms.CloseReason.WindowsShutDown) e.Cancel = true;
        };

        if (!isHost) return;

        _title.Font = new WinDrawing.Font("Segoe UI", 32, WinDrawing.FontStyle.Bold);
        _remaining.Font = new WinDrawing.Font("Segoe UI", 18);
        foreach (var label in new[] { _title, _remaining })
        {
            label.AutoSize = true;
            label.Anchor = WinForms.AnchorStyles.None;
            label.Margin = new WinForms.Padding(0, 0, 0, 24);
        }
        _apps.AutoSize = true;
        _apps.AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
        _apps.Anchor = WinForms.AnchorStyles.None;
        _apps.MaximumSize = new WinDrawing.Size(screen.Bounds.Width * 3 / 4, 0);
        Style(_stop, InLang("End session", "إنهاء الجلسة"));
        _stop.Margin = new WinForms.Padding(0, 32, 0, 0);
        _stop.Click += async (_, _) =>
        {
            if (!await _owner.StopAsync()) _stop.Text = InLang("This session cannot be ended early", "لا يمكن إنهاء هذه الجلسة مبكرًا");
        };

        var layout = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 50));
        for (int row = 0; row < 4; row++) layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.AutoSize));
        layout.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 50));
        layout.Controls.Add(_title, 0, 1);
        layout.Controls.Add(_remaining, 0, 2);
        layout.Controls.Add(_apps, 0, 3);
        layout.Controls.Add(_stop, 0, 4);
        Controls.Add(layout);
    }

    /// <summary>Brings the host screen up to date with the mode: runs every second, and only
    /// changes what changed.</summary>
    public void Render(ActiveMode active)
    {
        if (!_isHost) return;

        _title.Text = active.Label ?? "";
        _remaining.Text = active.EndsAtMs is { } endsAt
            ? InLang("Time left", "الوقت المتبقي") + "  " + TimeLeft(endsAt)
            : "";

        if (_shownApps is not null && _shownApps.SetEquals(active.AllowedApps)) return;
        _shownApps = new HashSet<string>(active.AllowedApps, StringComparer.OrdinalIgnoreCase);
        foreach (var old in _apps.Controls.Cast<WinForms.Control>().ToList()) old.Dispose();
        foreach (string app in _shownApps.Order(StringComparer.OrdinalIgnoreCase))
        {
            var button = new WinForms.Button();
            Style(button, ModeApps.Label(app));
            button.Click += (_, _) => _owner.Launch(app);
            _apps.Controls.Add(button);
        }
    }

    /// <summary>In front, the screen covers everything; behind, the window under it can be used.</summary>
    public void SetInFront(bool front)
    {
        if (TopMost == front) return;
        TopMost = front;
        if (front) BringToFront();
        else SendToBack();
    }

    public void CloseForGood()
    {
        _closingForGood = true;
        Close();
    }

    private string InLang(string english, string arabic) => _english ? english : arabic;

    /// <summary>Time until the session ends, on the same clock the modes run on.</summary>
    private static string TimeLeft(long endsAtMs)
    {
        var left = TimeSpan.FromMilliseconds(Math.Max(0, endsAtMs - TrustedClock.Now().ToUnixTimeMilliseconds()));
        return $"{(int)left.TotalHours:00}:{left.Minutes:00}:{left.Seconds:00}";
    }

    private static void Style(WinForms.Button button, string text)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Anchor = WinForms.AnchorStyles.None;
        button.FlatStyle = WinForms.FlatStyle.Flat;
        button.BackColor = WinDrawing.Color.FromArgb(40, 40, 40);
        button.ForeColor = WinDrawing.Color.White;
        button.Font = new WinDrawing.Font("Segoe UI", 14);
        button.Padding = new WinForms.Padding(16, 8, 16, 8);
        button.Margin = new WinForms.Padding(8);
    }
}
