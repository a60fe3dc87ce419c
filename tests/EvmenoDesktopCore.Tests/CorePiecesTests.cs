/*
 * Checks several small pure pieces, one or a few facts each: the arming decision order, the arming
 * flag file, protection status freshness, avatar crop scaling and caching, block list text import
 * and export, coupon normalising and the app picker's stored value. Each test builds its input
 * inline, and file-backed pieces write into the per-test folder that TempFolder provides.
 */
namespace Evmeno.Desktop.Core.Tests;

public sealed class CorePiecesTests : TempFolder
{
    /// <summary>
    /// Reduces a decision to one string: the blocker's wire name when the decision carries a
    /// blocker, otherwise the kind's wire name. This lets a single Assert.Equal cover both shapes.
    /// </summary>
    private static string Wire(ArmingDecision d) =>
        d.Blocker is { } b ? ArmingGate.BlockerWire(b) : ArmingGate.KindWire(d.Kind);

    [Fact]
    public void ArmingGateTakesTheFirstRuleThatHolds()
    {
        // This baseline decides first_run. Each variant below changes one or two flags, so
        // together they show which rule outranks which: removal password set gives rearm, and
        // Elevated overrides CanElevate false. SignedIn false beats the elevation check, a missing
        // guardian bundle beats sign-in, and a running guardian beats a missing bundle.
        var ready = new ArmingFacts(true, true, false, true, false, false, true);

        Assert.Equal("first_run", Wire(ArmingGate.Decide(ready)));
        Assert.Equal("rearm", Wire(ArmingGate.Decide(ready with { RemovalPasswordEverSet = true })));
        Assert.Equal("cannot_elevate", Wire(ArmingGate.Decide(ready with { CanElevate = false })));
        Assert.Equal("first_run", Wire(ArmingGate.Decide(ready with { CanElevate = false, Elevated = true })));
        Assert.Equal("not_paid", Wire(ArmingGate.Decide(ready with { SignedIn = false, CanElevate = false })));
        Assert.Equal("no_exe", Wire(ArmingGate.Decide(ready with { GuardianBundled = false, SignedIn = false })));
        Assert.Equal("armed", Wire(ArmingGate.Decide(ready with { GuardianRunning = true, GuardianBundled = false })));
        // IsWindows false wins even over a running guardian, and it is the one case here whose
        // Kind is also checked: NotEligible, not merely a blocker.
        var off = ArmingGate.Decide(ready with { IsWindows = false, GuardianRunning = true });
        Assert.Equal((ArmingKind.NotEligible, "not_windows"), (off.Kind, Wire(off)));
    }

    [Fact]
    public void ArmingFileReadsOnlyATrueFlag()
    {
        var file = new ArmingFile(Folder);
        Assert.False(file.RemovalPasswordEverSet());
        // A JSON string "true" is not accepted; only the JSON boolean true sets the flag.
        File.WriteAllText(Path.Combine(Folder, "arming.json"), """{"removal_password_set": "true"}""");
        Assert.False(file.RemovalPasswordEverSet());
        File.WriteAllText(Path.Combine(Folder, "arming.json"), """{"removal_password_set": true}""");
        Assert.True(file.RemovalPasswordEverSet());
    }

    /// <summary>
    /// The $$ raw string makes single braces literal JSON, so only {{heartbeat}} is interpolated.
    /// All three active flags are written true, which leaves the heartbeat age as the only thing
    /// that varies.
    /// </summary>
    private void WriteStatus(long heartbeat) => File.WriteAllText(Path.Combine(Folder, ProtectionProbe.FileName), $$"""
        {"browser_policy_active": true, "system_dns_active": true, "dns_firewall_active": true, "heartbeat_ms": {{heartbeat}}}
        """);

    [Fact]
    public void ProtectionStatusNeedsAFreshHeartbeat()
    {
        // With no status file every flag reads false. CheckedAt is zeroed because it holds the
        // read time.
        Assert.Equal(new ProtectionStatusWire(false, false, false, false, false, 0),
            ProtectionProbe.Status(Folder).ToWire() with { CheckedAt = 0 });

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A heartbeat 1 s old counts as fresh, and CheckedAt is stamped with the current time, so
        // it must land at or after now.
        WriteStatus(now - 1_000);
        var fresh = ProtectionProbe.Status(Folder);
        Assert.True(fresh.Protected);
        Assert.InRange(fresh.CheckedAt, now, now + 60_000);

        WriteStatus(now - 120_000);
        var stale = ProtectionProbe.Status(Folder);
        // A 120 s old heartbeat keeps the file's BrowserPolicyActive, but Protected and
        // GuardianRunning turn false: a fresh heartbeat is required for both.
        Assert.Equal((false, true, false), (stale.Protected, stale.BrowserPolicyActive, stale.GuardianRunning));
        Assert.False(ProtectionProbe.GuardianRunning(Folder));
    }

    [Fact]
    public void CropIsScaledToTheSourceAndKeptInsideIt()
    {
        // The display size is 500x400 and the source 1000x800, so the scale is 2: x 100→200, y
        // 50→100, size 200→400.
        Assert.Equal(new SquareRect(200, 100, 400), AvatarCropMath.ResolveCropRect(new(100, 50, 200, 500, 400), 1000, 800));
        // Scaled, this gives x 900, y 700, size 600, which runs past the source, so the square is
        // pushed back inside: x 1000-600=400, y 800-600=200.
        Assert.Equal(new SquareRect(400, 200, 600), AvatarCropMath.ResolveCropRect(new(450, 350, 300, 500, 400), 1000, 800));
        // A scaled size of 1800 is cut to 800, the shorter source side, at the origin.
        Assert.Equal(new SquareRect(0, 0, 800), AvatarCropMath.ResolveCropRect(new(0, 0, 900, 500, 400), 1000, 800));
        // A zero crop size, a zero display width or no crop at all yields null, not an empty rect.
        Assert.Null(AvatarCropMath.ResolveCropRect(new(0, 0, 0, 500, 400), 1000, 800));
        Assert.Null(AvatarCropMath.ResolveCropRect(new(0, 0, 10, 0, 400), 1000, 800));
        Assert.Null(AvatarCropMath.ResolveCropRect(null, 1000, 800));
    }

    [Fact]
    public void AvatarCacheReadsBackWhatItWrote()
    {
        var cache = new AvatarCache(Path.Combine(Folder, "state"));
        Assert.Null(cache.CachedUrl());
        Assert.Null(cache.ReadDataUrl());

        // The bytes 1,2,3 encode to base64 "AQID", and the data URL is reported as PNG.
        Assert.True(cache.Write([1, 2, 3], "/download/uploads/me.png"));
        Assert.Equal("/download/uploads/me.png", cache.CachedUrl());
        Assert.Equal("data:image/png;base64,AQID", cache.ReadDataUrl());
    }

    [Fact]
    public void BlockTextFileRoundTripsAndSkipsBlankLines()
    {
        Assert.Equal("evmeno-timeLimits.txt", BlockTextFile.ExportFileName(BlockSection.TimeLimits));
        string text = BlockTextFile.FormatExport(["b.com", "a.com"]);
        // Each entry ends in CRLF, including the last, and the given order is kept with no
        // sorting.
        Assert.Equal("b.com\r\na.com\r\n", text);
        Assert.Equal(["b.com", "a.com"], BlockTextFile.ParseImport(text));

        // A leading BOM is dropped, entries are trimmed, bare CR, bare LF and CRLF all split
        // lines, and blank lines are skipped.
        Assert.Equal(["x.com", "y.com", "z.com"], BlockTextFile.ParseImport("\uFEFF x.com \n\n\r  \ry.com\r\nz.com"));
        // Input with nothing but a BOM and blank lines gives null rather than an empty list.
        Assert.Null(BlockTextFile.ParseImport("\uFEFF\r\n  \n"));
    }

    [Fact]
    public void CouponIsAbsentValidOrMalformed()
    {
        // Whitespace only counts as absent. A valid code is trimmed and upper-cased. Too short a
        // code or one with an inner space is malformed and returns no code.
        Assert.Equal((CouponParse.Absent, null), CouponCode.Normalize("  "));
        Assert.Equal((CouponParse.Valid, "SPRING-25"), CouponCode.Normalize(" spring-25 "));
        Assert.Equal((CouponParse.Malformed, null), CouponCode.Normalize("AB"));
        Assert.Equal((CouponParse.Malformed, null), CouponCode.Normalize("TEN OFF"));
    }

    [Fact]
    public void PickerStoresTheExecutableName()
    {
        // Only an .exe keeps its file name; any other file stores an empty string.
        Assert.Equal("notepad.exe", AppPick.StoredValue("C:/Windows/notepad.exe"));
        Assert.Equal("", AppPick.StoredValue("C:/Tools/readme.txt"));
        // When a folder is supplied it is offered; with null, the chosen executable's own
        // directory is used.
        Assert.Equal("C:/Tools", AppPick.OfferedFolder("C:/Tools/bin/tool.exe", "C:/Tools"));
        Assert.Equal("C:/Tools/bin", AppPick.OfferedFolder("C:/Tools/bin/tool.exe", null));
    }
}
