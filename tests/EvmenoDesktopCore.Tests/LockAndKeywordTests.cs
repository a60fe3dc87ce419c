/*
 * Checks the program lock and keyword rules: accepting lock requests against a running promise,
 * which commands a lock holds, rule merging under promises, word matching, timed holds,
 * recognising the program's own files and grouping installs by root. Lock and rule acceptance are
 * pure functions of the held state, the incoming copy and a millisecond now. The same functions
 * report how many incoming items were refused.
 */
namespace Evmeno.Desktop.Core.Tests;

public sealed class LockAndKeywordTests
{
    private const long Day = 86_400_000;
    /// <summary>
    /// Now is day 1000 in milliseconds, which leaves room for times before it.
    /// </summary>
    private const long Now = 1_000 * Day;

    [Fact]
    public void RunningPromiseRefusesOffAndShorterButTakesLonger()
    {
        var promise = new ProgramLock.Request(true, 72, true, false, 7, MadeMs: 5);
        // From Off the promise is taken whole: on, 72 wait hours, since Now, until Now plus the
        // request's 7 days, and made at 5.
        var state = ProgramLock.Accept(ProgramLock.State.Off, promise, Now, out bool refused);
        Assert.False(refused);
        Assert.Equal(new ProgramLock.State(true, 72, Now, Now + 7 * Day, 5), state);

        // Before UntilMs, turning off or shortening the wait from 72 to 24 hours is refused, and
        // the very same state object comes back.
        Assert.Same(state, ProgramLock.Accept(state, new(false, 72, false, false, 0), Now + Day, out refused));
        Assert.True(refused);
        Assert.Same(state, ProgramLock.Accept(state, new(true, 24, false, false, 0), Now + Day, out refused));
        Assert.True(refused);

        // A wait of 0 counts as longer (see Holds below, where 0 holds without end). The start and
        // end of the promise are kept.
        var longer = ProgramLock.Accept(state, new(true, 0, false, false, 0), Now + Day, out refused);
        Assert.False(refused);
        Assert.Equal(new ProgramLock.State(true, 0, Now, Now + 7 * Day, 5), longer);

        // Resending the promise later does not push UntilMs on.
        var reread = ProgramLock.Accept(state, promise, Now + 2 * Day, out _);
        Assert.Equal(Now + 7 * Day, reread.UntilMs);
        // Once UntilMs has passed, turning off is accepted.
        var after = ProgramLock.Accept(state, new(false, 72, false, false, 0), Now + 8 * Day, out refused);
        Assert.Equal((false, false), (refused, after.On));
    }

    [Fact]
    public void LockHoldsOnlyCommandsFirstSeenAfterItWentOn()
    {
        var state = new ProgramLock.State(true, 24, Now, 0);
        // A command first seen before the lock went on is not held. One seen after is held until
        // WaitHours have passed since it was first seen: exactly 24 h later it is released.
        Assert.False(ProgramLock.Holds(state, Now - 1, Now + 1));
        Assert.True(ProgramLock.Holds(state, Now + 1, Now + Day));
        Assert.False(ProgramLock.Holds(state, Now + 1, Now + 1 + Day));
        Assert.True(ProgramLock.Holds(state with { WaitHours = 0 }, Now + 1, long.MaxValue));
        Assert.False(ProgramLock.Holds(state with { On = false }, Now + 1, Now + 2));
    }

    [Fact]
    public void LockFilesReadBackWhatWasWritten()
    {
        var request = new ProgramLock.Request(true, 168, true, true, 0, 42);
        // ProgramLock.Forever as UntilMs survives the round trip.
        var state = new ProgramLock.State(true, 168, 7, ProgramLock.Forever, 42);
        Assert.Equal(request, ProgramLock.ParseRequest(ProgramLock.WriteRequest(request)));
        Assert.Equal(state, ProgramLock.ParseState(ProgramLock.WriteState(state)));
        Assert.Null(ProgramLock.ParseState("[1]"));
    }

    /// <summary>
    /// Every rule helper is PC-scoped, CloseWindow and otherwise plain; tests change fields with
    /// `with`.
    /// </summary>
    private static KeywordRule Rule(string id, params string[] words) =>
        new(id, words, KeywordScope.Pc, "", true, false, KeywordAction.CloseWindow, 0);

    [Fact]
    public void PromisedRuleIsKeptAgainstAChangedOrMissingCopy()
    {
        // A mandatory rule promised until Now+Day.
        var held = Rule("r1", "casino") with { Mandatory = true, Days = 3, MadeMs = 1, UntilMs = Now + Day, PromiseMadeMs = 1 };

        // A changed copy or a missing copy of a promised rule is refused, counted once, and the
        // held rule stays as it was.
        var changed = KeywordRules.Accept([held], [Rule("r1", "cards")], Now, out int refused);
        Assert.Equal((1, "casino"), (refused, Assert.Single(changed).Words[0]));
        var missing = KeywordRules.Accept([held], [], Now, out refused);
        Assert.Equal((1, held), (refused, Assert.Single(missing)));
        // With MaxRules new rules plus the held one, the list is capped at MaxRules and the held
        // rule is kept as the last, so one new rule drops out.
        var full = KeywordRules.Accept([held], Enumerable.Range(0, KeywordRules.MaxRules).Select(i => Rule($"n{i}", "poker")).ToList(), Now, out _);
        Assert.Equal((KeywordRules.MaxRules, held), (full.Count, full[^1]));

        // Resending the held rule with UntilMs 0 is not a refusal, and the held end Now+Day is
        // kept.
        var resent = Assert.Single(KeywordRules.Accept([held], [held with { UntilMs = 0 }], Now + Day / 2, out refused));
        Assert.Equal((0, Now + Day), (refused, resent.UntilMs));
        // At UntilMs the promise has lapsed and the change is accepted.
        var due = KeywordRules.Accept([held], [Rule("r1", "cards")], Now + Day, out refused);
        Assert.Equal((0, "cards"), (refused, Assert.Single(due).Words[0]));
    }

    [Fact]
    public void InvalidRuleIsRefusedAndTheHeldOneSurvives()
    {
        var held = Rule("r1", "casino");
        // A rule whose only word is one letter and a rule with no words are both refused. The held
        // r1 is left in place and counted as neither.
        var accepted = KeywordRules.Accept([held], [Rule("r1", "x"), Rule("r2")], Now, out int refused);
        Assert.Equal((2, held), (refused, Assert.Single(accepted)));

        // A lifetime promise ends at long.MaxValue, and PromiseMadeMs is taken from MadeMs.
        var fresh = KeywordRules.Accept([], [Rule("r3", "poker") with { Mandatory = true, Lifetime = true, MadeMs = 9 }], Now, out _);
        Assert.Equal((long.MaxValue, 9L), (fresh[0].UntilMs, fresh[0].PromiseMadeMs));
        // Both of these scope and action combinations are refused.
        Assert.False(KeywordRules.IsValid(Rule("r4", "poker") with { Action = KeywordAction.BlockApp }));
        Assert.False(KeywordRules.IsValid(Rule("r5", "poker") with { Scope = KeywordScope.App }));
    }

    [Fact]
    public void RulesFileReadsBackWhatWasWritten()
    {
        // The non-Latin word checks that such text survives the write and parse round trip.
        IReadOnlyList<KeywordRule> rules =
        [
            Rule("r1", "casino", "لعب") with { Mandatory = true, Days = 3, MadeMs = 1, UntilMs = 2, PromiseMadeMs = 1 },
            Rule("r2", "poker") with { Scope = KeywordScope.App, Target = "chrome.exe", Action = KeywordAction.BlockApp, Minutes = 15 },
        ];
        string text = KeywordRules.Write(rules);
        Assert.Equal(text, KeywordRules.Write(KeywordRules.Parse(text)!));
        // A rules value that is an object rather than an array fails to parse.
        Assert.Null(KeywordRules.Parse("""{"rules":{}}"""));
    }

    [Fact]
    public void ShortWordsMatchWholeAndArabicTakesItsPrefixes()
    {
        // Words are folded to lower case. "sex" must stand as a whole word, so "Essex" does not
        // match, while "gambling" matches inside a longer word. The Arabic word is also found with
        // letters joined in front of it. The single-letter "x" is dropped.
        var matcher = new KeywordMatcher(["SEX", "لعب", "gambling", "x"]);
        Assert.Null(matcher.Find("Essex county news"));
        Assert.Equal("sex", matcher.Find("sex ed - Wikipedia"));
        Assert.Equal("لعب", matcher.Find("هيا ولعب معنا"));
        Assert.Equal("لعب", matcher.Find("باللعب"));
        Assert.Equal("gambling", matcher.Find("OnlineGambling.com"));
        Assert.Null(matcher.Find("x marks the spot"));
        // A matcher built only from a one-letter word and a blank is empty.
        Assert.True(new KeywordMatcher(["a", " "]).IsEmpty);
    }

    [Fact]
    public void HoldsLapseAndAreCappedAtADay()
    {
        // The earlier end time for GAME.EXE does not shorten the existing hold: the later end is
        // kept, and the entry matched regardless of case takes the new spelling.
        var holds = new KeywordHolds([new("old.exe", Now - 1), new("game.exe", Now + 3 * Day)], Now + 3 * Day, Now - 5)
            .WithApp("GAME.EXE", Now + Day / 2);
        Assert.Equal(Now + 3 * Day, Assert.Single(holds.Apps, a => a.Exe == "GAME.EXE").UntilMs);

        // Live drops the expired app and caps both the app hold and the screen hold at Now+Day. An
        // expired lock reads as 0.
        var live = holds.Live(Now);
        Assert.Equal(new KeywordHolds.App("GAME.EXE", Now + Day), Assert.Single(live.Apps));
        Assert.Equal((Now + Day, 0L), (live.ScreenUntilMs, live.LockUntilMs));
        Assert.Equal(holds.Write(), KeywordHolds.Parse(holds.Write()).Write());
        // Unreadable text gives the shared None instance.
        Assert.Same(KeywordHolds.None, KeywordHolds.Parse("torn{"));
    }

    [Fact]
    public void OwnFilesAreNeverTargets()
    {
        // Matching ignores case and slash direction and strips the \\?\ prefix. A folder only
        // matches on a separator boundary, so EvmenoFake is not own. A blank path is never own.
        var self = new KeywordSelf([@"C:\Tools\evmeno-shell.exe"], ["C:/Program Files/Evmeno/"]);
        Assert.True(self.IsOwn("c:/tools/Evmeno-Shell.exe"));
        Assert.True(self.IsOwn(@"\\?\C:\Program Files\Evmeno\Guard\CFService.exe"));
        Assert.False(self.IsOwn(@"C:\Program Files\EvmenoFake\x.exe"));
        Assert.False(self.IsOwn(" "));
    }

    [Fact]
    public void ProgramRootsGroupWhatIsInstalledTogether()
    {
        // Roots are lower-cased with backslashes. Under Program Files the root is the vendor
        // folder.
        Assert.Equal(@"c:\program files\vendor", ProgramRoots.RootOf(@"C:\Program Files\Vendor\App\app.exe"));
        Assert.Equal(@"c:\program files (x86)\vendor", ProgramRoots.RootOf("C:/Program Files (x86)/Vendor/app.exe"));
        // For WindowsApps packages the version and architecture are stripped but the name and the
        // part after the double underscore are kept, so two builds of the same package share one
        // root.
        Assert.Equal(@"c:\program files\windowsapps\pkg__8wekyb",
            ProgramRoots.RootOf(@"C:\Program Files\WindowsApps\Pkg_1.2.0.0_x64__8wekyb\app.exe"));
        Assert.Equal(@"c:\program files\windowsapps\pkg__8wekyb",
            ProgramRoots.RootOf(@"C:\Program Files\WindowsApps\Pkg_1.3.0.0_arm64__8wekyb\app.exe"));
        // Under the user's Programs folder the root is the app's own folder. In Downloads or Temp
        // it is the executable itself. System32 and UNC paths have no root.
        Assert.Equal(@"c:\users\kid\appdata\local\programs\tool",
            ProgramRoots.RootOf(@"C:\Users\Kid\AppData\Local\Programs\Tool\bin\tool.exe"));
        Assert.Equal(@"c:\users\kid\downloads\x\game.exe", ProgramRoots.RootOf(@"C:\Users\Kid\Downloads\x\game.exe"));
        Assert.Equal(@"c:\users\kid\appdata\local\temp\a.exe", ProgramRoots.RootOf(@"C:\Users\Kid\AppData\Local\Temp\a.exe"));
        Assert.Null(ProgramRoots.RootOf(@"C:\Windows\System32\cmd.exe"));
        Assert.Null(ProgramRoots.RootOf(@"\\server\share\a.exe"));
    }
}
