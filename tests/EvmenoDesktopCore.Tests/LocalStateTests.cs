/*
 * Checks local state pieces: the trusted clock, the update state file, startup theme choice,
 * reading the page theme from a storage log, the support notice marker, the dashboard status feed,
 * item schedules and the first-paint signal. Clocks and probes are injected as numbers or
 * delegates, so time and failures are set by the test. DashboardFeed is checked for sharing one
 * in-flight probe and for its settle window after an act.
 */
using System.Text;

namespace Evmeno.Desktop.Core.Tests;

public sealed class LocalStateTests : TempFolder
{
    [Fact]
    public void TrustedClockRunsOnTheCounterWhileFreshAndIsAFloorAfter()
    {
        // A reading taken at counter 50_000 with trusted time 1_000_000.
        var reading = new TrustedClock.Reading(1_000_000, 50_000, "UTC");
        // While fresh, elapsed counter time is added and the wall clock is ignored:
        // 110_000-50_000=60_000, giving 1_060_000.
        Assert.Equal(1_060_000, TrustedClock.NowUtcMs(reading, 110_000, 0));
        // Once the reading is older than FreshForMs it acts only as a floor. A wall clock of 5
        // gives 1_000_000, and a wall clock of 9_000_000 passes through.
        Assert.Equal(1_000_000, TrustedClock.NowUtcMs(reading, 50_001 + TrustedClock.FreshForMs, 5));
        Assert.Equal(9_000_000, TrustedClock.NowUtcMs(reading, 50_001 + TrustedClock.FreshForMs, 9_000_000));
        // A counter earlier than the reading's own tick gives back the trusted time unchanged.
        // With no reading at all the wall clock is returned.
        Assert.Equal(1_000_000, TrustedClock.NowUtcMs(reading, 10, 7));
        Assert.Equal(7, TrustedClock.NowUtcMs(null, 10, 7));

        Assert.Equal(reading, TrustedClock.Parse(TrustedClock.Format(reading)));
        Assert.Equal("""{"trusted_utc_ms":1000000,"tick_ms":50000,"zone":"UTC"}""", TrustedClock.Format(reading));
        // A reading with zero trusted time and no zone does not parse.
        Assert.Null(TrustedClock.Parse("""{"trusted_utc_ms":0,"tick_ms":1}"""));
    }

    private void WriteUpdateState(string json) => File.WriteAllText(Path.Combine(Folder, "update_state.json"), json);

    [Fact]
    public void UpdateStateReadsBackOrFallsToIdle()
    {
        var file = new UpdateStateFile(Folder);
        WriteUpdateState("""{"status":"available","version":"2.0","notes":"n","mandatory":true,"percent":40,"checkedAt":1000,"pollSeq":3}""");
        // The current version passed to Read ("1.0") is filled into the view alongside the file's
        // fields.
        Assert.Equal(new UpdateStateView("available", "2.0", "1.0", "n", true, 40, 1000, 3), file.Read("1.0", 2000));

        // Here now is 1000-5001, so checkedAt lies 5001 ms ahead of now and the state falls back
        // to idle.
        Assert.Equal("idle", file.Read("1.0", 1000 - 5001).Status);
        WriteUpdateState("""{"status":"exploding","checkedAt":1000}""");
        Assert.Equal("idle", file.Read("1.0", 2000).Status);
        WriteUpdateState("""{"status":"avail""");
        // Torn JSON yields a fully default idle view that still carries the current version.
        Assert.Equal(new UpdateStateView("idle", null, "1.0", null, false, 0, 0, 0), file.Read("1.0", 2000));
    }

    [Fact]
    public void StartupThemeTakesTheRecordThenThePage()
    {
        var record = new ThemeRecord(Folder);
        // With an empty record the page's theme is taken and written to the record; after that the
        // record wins over the page.
        Assert.Equal(WindowTheme.Light, StartupTheme.Resolve(record, () => WindowTheme.Light));
        Assert.Equal(WindowTheme.Light, record.Read());
        Assert.Equal(WindowTheme.Light, StartupTheme.Resolve(record, () => WindowTheme.Dark));

        var empty = new ThemeRecord(Path.Combine(Folder, "other"));
        // A throwing or null page probe gives Dark, and nothing is recorded in that case.
        Assert.Equal(WindowTheme.Dark, StartupTheme.Resolve(empty, () => throw new IOException("locked")));
        Assert.Equal(WindowTheme.Dark, StartupTheme.Resolve(empty, () => null));
        Assert.Null(empty.Read());
    }

    [Fact]
    public void PageThemeIsReadFromTheStorageLog()
    {
        // Builds one log entry: two leading bytes, a key length byte, the key, then the value
        // length plus one, a 1 byte and the Latin-1 value. The length counts that extra 1 byte.
        static byte[] Log(string theme)
        {
            byte[] key = Encoding.ASCII.GetBytes("_https://app.evmeno.local\0\u0001" + PageThemePeek.StorageKey);
            byte[] value = Encoding.Latin1.GetBytes(theme);
            return [0, 1, (byte)key.Length, .. key, (byte)(value.Length + 1), 1, .. value];
        }

        Assert.Equal(WindowTheme.Light, PageThemePeek.FromLog(Log("light")));
        // When the key occurs twice, the later entry wins.
        Assert.Equal(WindowTheme.Dark, PageThemePeek.FromLog([.. Log("light"), .. Log("dark")]));
        Assert.Null(PageThemePeek.FromLog(Log("sepia")));
        // The bare key with no entry around it yields null.
        Assert.Null(PageThemePeek.FromLog(Encoding.ASCII.GetBytes(PageThemePeek.StorageKey)));
    }

    [Fact]
    public void SupportNoticeIsOwedAfterAnExpiryStopUntilMarked()
    {
        // The notice is owed only after a stop caused by expiry, and only until MarkDone records
        // it.
        Assert.True(SupportNotice.Owed(stoppedByExpiry: true, Folder));
        Assert.False(SupportNotice.Owed(stoppedByExpiry: false, Folder));
        Assert.True(SupportNotice.MarkDone(Folder));
        Assert.False(SupportNotice.Owed(stoppedByExpiry: true, Folder));

        string missing = Path.Combine(Folder, "missing");
        // MarkDone fails on a missing folder and does not create it.
        Assert.False(SupportNotice.MarkDone(missing));
        Assert.False(Directory.Exists(missing));
    }

    [Fact]
    public async Task StatusFeedSharesOneProbeAndPushesOnlySuccess()
    {
        // The probe blocks on this event, so the second ReadStatusAsync arrives while the first
        // probe is still running.
        var release = new ManualResetEventSlim();
        int probes = 0;
        var pushed = new List<string>();
        var snapshot = new ProtectionSnapshot(true, true, true, true, true, 5);
        var feed = new DashboardFeed(() => "arming", () => "update",
            () => { Interlocked.Increment(ref probes); release.Wait(); return snapshot; },
            (name, _) => { lock (pushed) pushed.Add(name); });

        var first = feed.ReadStatusAsync();
        var second = feed.ReadStatusAsync();
        release.Set();
        // Both calls get the same task, so one probe and one StatusEvent push serve them both.
        Assert.Same(first, second);
        Assert.Equal(snapshot, await first);
        Assert.Equal((1, DashboardFeed.StatusEvent), (probes, Assert.Single(pushed)));

        // A probe that throws gives null and pushes nothing, so pushed still holds only the
        // earlier event.
        var failing = new DashboardFeed(() => null, () => null, () => throw new IOException(), (name, _) => pushed.Add(name));
        Assert.Null(await failing.ReadStatusAsync());
        Assert.Single(pushed);
    }

    [Fact]
    public async Task StatusFeedSettlesForItsWindowAfterAnAct()
    {
        // The injected clock lets the settle window be crossed without waiting.
        long now = 5_000;
        var pushed = new List<string>();
        var feed = new DashboardFeed(() => "arming", () => "update",
            () => new ProtectionSnapshot(false, false, false, false, false, 1), (name, _) => { lock (pushed) pushed.Add(name); },
            () => now);
        Assert.False(feed.Settling);

        await feed.ActedAsync();
        Assert.True(feed.Settling);
        // An act pushes the arming event and then the status event. Settling ends exactly when
        // SettleWindowMs has passed.
        Assert.Equal([DashboardFeed.ArmingEvent, DashboardFeed.StatusEvent], pushed);
        now += DashboardFeed.SettleWindowMs;
        Assert.False(feed.Settling);
    }

    [Fact]
    public void WindowOverMidnightBelongsToTheDayItBegan()
    {
        // Bit 0 is the day of the 23:00 instant below, and the window runs 22:00 to 02:00. 01:00
        // the next day still belongs to it, while 01:00 on the bit's own day and noon do not.
        var mondayNight = new ItemSchedule(0b000_0001, 22 * 60, 2 * 60);
        Assert.True(mondayNight.IsOpen(new DateTimeOffset(2026, 12, 14, 23, 0, 0, TimeSpan.Zero)));
        Assert.True(mondayNight.IsOpen(new DateTimeOffset(2026, 12, 15, 1, 0, 0, TimeSpan.Zero)));
        Assert.False(mondayNight.IsOpen(new DateTimeOffset(2026, 12, 14, 1, 0, 0, TimeSpan.Zero)));
        Assert.False(mondayNight.IsOpen(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero)));
        // A start equal to the end gives no schedule.
        Assert.Null(ItemSchedule.Of(0b111_1111, 60, 60));
    }

    [Fact]
    public void TimeLimitFollowsOnlyTheDaysOfItsSchedule()
    {
        var mondayMorning = new ItemSchedule(0b000_0001, 9 * 60, 10 * 60);
        BlockItem Item(string id) => new(id, id, false, false, null, 1, AppMatch.Process, 30, mondayMorning);
        var set = new BlockSet { Sites = [Item("site"), Item("always") with { Schedule = null }], TimeLimits = [Item("limit")] };

        // At noon the scheduled site drops out and the unscheduled one stays. The time limit stays
        // even outside its hours, because it follows only its days; on the next day it drops out
        // even at 09:30.
        var mondayNoon = set.InForce(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));
        Assert.Equal(["always"], mondayNoon.Sites.Select(i => i.Id));
        Assert.Equal(["limit"], mondayNoon.TimeLimits.Select(i => i.Id));
        Assert.Empty(set.InForce(new DateTimeOffset(2026, 12, 15, 9, 30, 0, TimeSpan.Zero)).TimeLimits);
        // InForce builds a new set and leaves the original's lists as they were.
        Assert.Equal(2, set.Sites.Count);
    }

    [Fact]
    public void FirstPaintIsOnlyAnObjectWithJsonTrue()
    {
        // Only a JSON object whose __evmenoPainted is the boolean true counts; a string, an array
        // or torn JSON does not.
        Assert.True(PageSignals.IsFirstPaint("""{"__evmenoPainted":true}"""));
        Assert.False(PageSignals.IsFirstPaint("""{"__evmenoPainted":"true"}"""));
        Assert.False(PageSignals.IsFirstPaint("[true]"));
        Assert.False(PageSignals.IsFirstPaint("{torn"));
    }
}
