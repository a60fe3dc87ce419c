/*
 * Checks focus and sleep modes: saving, starting and stopping sessions through ModeService, the
 * refusal order of ModeRules, resolving which mode applies at a time, the mode file format and
 * which windows a mode closes. ModeService takes a folder and a clock delegate, so a second
 * service over the same folder reads what the first saved, at a fixed noon.
 */
namespace Evmeno.Desktop.Core.Tests;

public sealed class ModeTests : TempFolder
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// No commitment at all: used wherever a save should not lock the mode.
    /// </summary>
    private static readonly CommitmentInput Free = new(false, false, 0);

    private ModeService Service(string? folder = null) => new(folder ?? Folder, () => Noon);

    private static ModeDef Mode(string id, ModeKind kind, IReadOnlyList<string> apps, int? start = null, int? end = null) =>
        new(id, kind, "Mode " + id, kind == ModeKind.Sleep ? "moon" : "book", apps, start, end, false, false, null);

    [Fact]
    public void SessionOfASavedStudyModeIsTheActiveFocus()
    {
        var modes = Service();
        // Both calls report success with a null refusal.
        Assert.Null(modes.Save(Mode("m1", ModeKind.Study, ["Code.exe", "C:/Apps/Tool"]), Free).Refusal);
        Assert.Null(modes.Start("m1", 30, mandatory: false).Refusal);

        // A new service over the same folder, so the session is read back from disk.
        var active = Service().Active();
        Assert.Equal((ActiveKind.Focus, "m1", "Mode m1"), (active.Kind, active.ModeId, active.Label));
        // Allowed apps are canonical: "Code.exe" becomes "code", and a folder-style entry becomes
        // a lower-case backslash path ending in .exe.
        Assert.Equal([@"c:\apps\tool.exe", "code"], active.AllowedApps.Order());
        // The session ends 30 minutes after the fixed noon.
        Assert.Equal(Noon.ToUnixTimeMilliseconds() + 30 * 60_000, active.EndsAtMs);
    }

    [Fact]
    public void MandatorySessionAndLockedModeRefuseToLetGo()
    {
        var modes = Service();
        modes.Save(Mode("m1", ModeKind.Study, ["code"]), Free);
        modes.Start("m1", 30, mandatory: true);
        // A mandatory session refuses a plain stop and deleting its mode. Stop(true) is still
        // accepted.
        Assert.Equal(ModeRefusal.Locked, modes.Stop(false).Refusal);
        Assert.Equal(ModeRefusal.Locked, modes.Delete("m1").Refusal);
        Assert.Null(modes.Stop(true).Refusal);

        // Saving with this commitment locks the mode, so later edits and deletes are refused. m1
        // can be deleted once its session has stopped.
        modes.Save(Mode("night", ModeKind.Sleep, [], 1320, 360), new CommitmentInput(true, false, 3));
        Assert.Equal(ModeRefusal.Locked, modes.Save(Mode("night", ModeKind.Sleep, [], 1320, 420), Free).Refusal);
        Assert.Equal(ModeRefusal.Locked, modes.Delete("night").Refusal);
        Assert.Null(modes.Delete("m1").Refusal);
    }

    [Fact]
    public void UnwritableStoreRefusesWithStoreError()
    {
        // A file sits where the state folder's parent should be, so nothing can be written there.
        File.WriteAllText(Path.Combine(Folder, "file"), "");
        var modes = Service(Path.Combine(Folder, "file", "state"));
        Assert.Equal(ModeRefusal.StoreError, modes.Save(Mode("m1", ModeKind.Study, ["code"]), Free).Refusal);
    }

    [Fact]
    public void ResolverLetsSleepWinAndIntersectsFocusSets()
    {
        var at2330 = new DateTimeOffset(2026, 12, 14, 23, 30, 0, TimeSpan.Zero);
        // Windows are minutes after midnight: a runs 22:00 to 06:00 and b 23:00 to 01:00, both
        // wrapping midnight.
        var a = Mode("a", ModeKind.Study, ["code", "word", "calc"], 1320, 360);
        var b = Mode("b", ModeKind.Custom, ["Word.exe", "Calc"], 1380, 60);
        var night = Mode("night", ModeKind.Sleep, [], 1410, 420);

        var focus = ModeResolver.Resolve(new ModeState([a, b], null), at2330);
        // Both windows are open at 23:30. b is reported, the allowed apps are the canonical
        // intersection of a and b, and the end is 06:00 next day, which is a's end.
        Assert.Equal((ActiveKind.Focus, "b"), (focus.Kind, focus.ModeId));
        Assert.Equal(["calc", "word"], focus.AllowedApps.Order());
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 6, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), focus.EndsAtMs);

        // Once the sleep mode's 23:30 window is open, sleep wins and allows no apps.
        var sleep = ModeResolver.Resolve(new ModeState([a, b, night], null), at2330);
        Assert.Equal((ActiveKind.Sleep, "night"), (sleep.Kind, sleep.ModeId));
        Assert.Empty(sleep.AllowedApps);

        Assert.Equal(ActiveKind.None, ModeResolver.Resolve(new ModeState([a, b, night], null), Noon).Kind);
        // The window test wraps midnight and excludes its end: minute 30 is inside 1320→360, and
        // 360 is not.
        Assert.True(ModeResolver.IsInWindow(30, 1320, 360));
        Assert.False(ModeResolver.IsInWindow(360, 1320, 360));
    }

    [Fact]
    public void ModeFileWritesWhatItReadsAndSkipsABadMode()
    {
        var state = new ModeState(
            [Mode("a", ModeKind.Study, ["code"], 60, 120) with { Mandatory = true, LockedUntilMs = 99 }, Mode("b", ModeKind.Sleep, [])],
            new ModeSession("a", 1, 2, true));
        string text = ModeFile.Format(state);
        Assert.Equal(text, ModeFile.Format(ModeFile.Parse(text)));

        // An unknown kind drops only that mode; the other mode and the session survive.
        var parsed = ModeFile.Parse(text.Replace("\"kind\": \"sleep\"", "\"kind\": \"nap\""));
        Assert.Equal("a", Assert.Single(parsed.Modes).Id);
        Assert.Equal(state.Session, parsed.Session);
        // Unreadable text gives the shared Empty instance.
        Assert.Same(ModeState.Empty, ModeFile.Parse("{not json"));
    }

    [Fact]
    public void RulesRefuseInTheirOrder()
    {
        const long now = 1_000;
        var locked = Mode("locked", ModeKind.Study, ["code"], 60, 120) with { Mandatory = true, Lifetime = true };
        var full = new ModeState([locked, .. Enumerable.Range(1, ModeRules.MaxModes - 1).Select(i => Mode($"m{i}", ModeKind.Study, ["code"]))], null);
        var badTerm = new CommitmentInput(true, false, 0);

        // The refusals come in this order: an invalid icon is found before the lock, the lock
        // before a full list, and a full list before a bad commitment term. With room to spare,
        // the same bad term is Invalid. A study mode with no apps and a zero-minute start are also
        // Invalid.
        Assert.Equal(ModeRefusal.Invalid, ModeRules.Save(full, locked with { Icon = "rocket" }, badTerm, now).Refusal);
        Assert.Equal(ModeRefusal.Locked, ModeRules.Save(full, locked, badTerm, now).Refusal);
        Assert.Equal(ModeRefusal.Full, ModeRules.Save(full, Mode("new", ModeKind.Study, ["code"], 60, 120), badTerm, now).Refusal);
        Assert.Equal(ModeRefusal.Invalid, ModeRules.Save(ModeState.Empty, Mode("new", ModeKind.Study, ["code"], 60, 120), badTerm, now).Refusal);
        Assert.Equal(ModeRefusal.Invalid, ModeRules.Save(ModeState.Empty, Mode("new", ModeKind.Study, []), Free, now).Refusal);
        Assert.Equal(ModeRefusal.Invalid, ModeRules.Start(full, "m1", 0, false, now).Refusal);
        Assert.Equal(ModeRefusal.Unknown, ModeRules.Start(full, "gone", 30, false, now).Refusal);

        // Starting while another session runs is refused as Busy.
        var running = ModeRules.Start(full, "m1", 30, false, now).State;
        Assert.Equal(ModeRefusal.Busy, ModeRules.Start(running, "m2", 30, false, now).Refusal);
    }

    [Fact]
    public void ModeWindowsCloseUnlessTheModeAllowsThem()
    {
        var allowed = new HashSet<string>([ModeApps.Canonical("Code.exe"), ModeApps.Canonical("C:/Apps/Tool.exe")]);

        // A name-only entry allows its executable from any folder, whereas a path entry allows
        // only that exact path. An empty path is never closed.
        Assert.False(ModeWindowPolicy.ShouldClose("C:/Program Files/Code/Code.exe", "Chrome_WidgetWin_1", allowed, @"C:\Windows"));
        Assert.False(ModeWindowPolicy.ShouldClose(@"C:\Apps\Tool.exe", "ToolWindow", allowed, @"C:\Windows"));
        Assert.True(ModeWindowPolicy.ShouldClose("C:/Games/Game.exe", "GameWindow", allowed, @"C:\Windows"));
        Assert.True(ModeWindowPolicy.ShouldClose(@"C:\Other\Tool.exe", "ToolWindow", allowed, @"C:\Windows"));
        Assert.False(ModeWindowPolicy.ShouldClose("", "Unknown", allowed, @"C:\Windows"));
        // Label strips the folder and extension and lower-cases the name; LaunchTarget adds .exe.
        Assert.Equal(("code", "Code.exe"), (ModeApps.Label("C:/Apps/Code.exe"), ModeApps.LaunchTarget("Code")));
    }
}
