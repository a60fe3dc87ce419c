/*
 * Runs ApiClient against a FakeServer: each test uses On to script a status and optional body for
 * one path, calls a client method, and checks the parsed result. It also checks what went out,
 * read back from Sent: method, bearer header, body and URI. A later On for the same path changes
 * the answer for the calls after it, and the tests rely on this to walk one endpoint through
 * several replies.
 */
using System.Text.Json;

namespace Evmeno.Desktop.Core.Tests;

public sealed class ApiJobTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts with its own server and an
    /// empty Sent log; the broadcasts test relies on that.
    /// </summary>
    private readonly FakeServer _server = new();
    private ApiClient Api => _server.Client();

    [Fact]
    public async Task AccountKeepsPaidPlansAndServerAvatarsOnly()
    {
        // has_removal_password arrives as the string "true", and the expected view holds false
        // there, so only a JSON boolean sets it.
        _server.On("/desktop/account", 200, """
            {"name":"Kid","email":"kid@example.com","phone":"1","avatar_url":"/download/uploads/ab-1.png",
             "has_password":true,"has_removal_password":"true","plan":"yearly","expires_at":"2027-01-01",
             "lifetime":false,"state":"active"}
            """);
        Assert.Equal(new AccountView("Kid", "kid@example.com", "1", "/download/uploads/ab-1.png", true, false,
            "yearly", "2027-01-01", false, "active"), await Api.GetAccountAsync("tok"));

        // An avatar URL outside the server's own paths becomes null, a trial plan becomes null,
        // and the state "paused" reads as "expired".
        _server.On("/desktop/account", 200, """{"avatar_url":"https://elsewhere.example/a.png","plan":"trial","state":"paused"}""");
        var other = await Api.GetAccountAsync("tok");
        Assert.Equal((null, null, "expired"), (other!.AvatarUrl, other.Plan, other.State));

        // A 401 yields no account at all rather than an empty view.
        _server.On("/desktop/account", 401);
        Assert.Null(await Api.GetAccountAsync("tok"));
    }

    [Fact]
    public async Task PasswordSignOutAndResetAnswers()
    {
        // A 401 means the current password was wrong and a 422 means the new one is weak.
        _server.On("/desktop/account/password", 401);
        Assert.Equal("wrong_current", (await Api.SetAccountPasswordAsync("tok", "new", "old")).Reason);
        _server.On("/desktop/account/password", 422);
        // With no current password, the body holds only the new password and has no null field.
        Assert.Equal("weak", (await Api.SetAccountPasswordAsync("tok", "new", null!)).Reason);
        Assert.Equal("""{"password":"new"}""", _server.Sent.Last().Body);
        _server.On("/desktop/account/password", 200, """{"ok":true}""");
        Assert.True((await Api.SetAccountPasswordAsync("tok", "new", "old")).Ok);

        // Sign-out treats a 401 the same as a 200. Only other failures, such as a 500, report
        // "error".
        _server.On("/desktop/signout", 200, """{"ok":true}""");
        Assert.True((await Api.SignOutAsync("tok")).Ok);
        _server.On("/desktop/signout", 401);
        Assert.True((await Api.SignOutAsync("tok")).Ok);
        _server.On("/desktop/signout", 500);
        Assert.Equal(new SignOutResult(false, "error"), await Api.SignOutAsync("tok"));

        // A null result means the request was accepted. The forgot-password call goes out with no
        // bearer header.
        _server.On("/accounts/password/forgot", 200);
        Assert.Null(await Api.ForgotPasswordAsync(" kid@example.com "));
        Assert.Null(_server.Sent.Last().Auth);
        _server.On("/accounts/password/reset", 422);
        Assert.Equal("invalid_code", await Api.ResetPasswordAsync("kid@example.com", "1", "pw"));
        // A fresh server with nothing scripted makes the call fail, which reports "network".
        Assert.Equal("network", await new FakeServer().Client().ResetPasswordAsync("kid@example.com", "1", "pw"));
    }

    [Fact]
    public async Task DevicesAreAnObjectOrNothing()
    {
        // The devices answer is handed back as a JSON element only when it is an object; an array
        // gives null.
        _server.On("/desktop/account/devices", 200, """{"seats":2}""");
        Assert.Equal(2, (await Api.GetAccountDevicesAsync("tok"))!.Value.GetProperty("seats").GetInt32());
        _server.On("/desktop/account/devices", 200, "[]");
        Assert.Null(await Api.GetAccountDevicesAsync("tok"));
    }

    [Fact]
    public async Task UninstallPasswordIsVerifiedByTheServer()
    {
        // The request carries the bearer token and kind "uninstall". A 401 is false, and an empty
        // password is refused with no request sent, so Sent ends with exactly two entries.
        _server.On("/desktop/uninstall/verify-password", 200, """{"ok":true}""");
        Assert.True(await Api.VerifyUninstallPasswordAsync("tok", "secret"));
        Assert.Equal("Bearer tok", _server.Sent.Last().Auth);
        Assert.Contains("\"kind\":\"uninstall\"", _server.Sent.Last().Body);
        _server.On("/desktop/uninstall/verify-password", 401);
        Assert.False(await Api.VerifyUninstallPasswordAsync("tok", "secret"));
        Assert.False(await Api.VerifyUninstallPasswordAsync("tok", ""));
        Assert.Equal(2, _server.Sent.Count);
    }

    [Fact]
    public void RedemptionCodeChecksItsLastCharacter()
    {
        // Changing a digit while keeping the old check character must fail verification.
        string code = "00000000001" + RedemptionCode.CheckChar("00000000001");
        Assert.Equal("00000000001N", code);
        Assert.True(RedemptionCode.VerifyCheckChar(code));
        Assert.False(RedemptionCode.VerifyCheckChar("00000000002N"));

        // Normalize drops dashes and spaces, upper-cases, and reads o as 0 and i or l as 1. A U is
        // refused with null.
        Assert.Equal(code, RedemptionCode.Normalize("oooo-oooo oo1n"));
        Assert.Equal("1100000000" + "0N", RedemptionCode.Normalize("il000000000n"));
        Assert.Null(RedemptionCode.Normalize("0000000000UN"));
    }

    [Fact]
    public async Task RedeemReportsMonthsOrTheRefusal()
    {
        // A success carries the expiry and the months added. A known refusal outcome passes
        // through, an unknown one collapses to "error", and a 429 becomes "too_many".
        _server.On("/desktop/redeem", 200, """{"outcome":"activated","months_added":12,"expires_at":"2028-01-01"}""");
        Assert.Equal(RedeemResult.Pass("2028-01-01", 12), await Api.RedeemKeyAsync("tok", "00000000001N"));
        _server.On("/desktop/redeem", 200, """{"outcome":"already_used"}""");
        Assert.Equal("already_used", (await Api.RedeemKeyAsync("tok", "00000000001N")).Outcome);
        _server.On("/desktop/redeem", 200, """{"outcome":"some_new_refusal"}""");
        Assert.Equal("error", (await Api.RedeemKeyAsync("tok", "00000000001N")).Outcome);
        _server.On("/desktop/redeem", 429);
        Assert.Equal("too_many", (await Api.RedeemKeyAsync("tok", "00000000001N")).Outcome);
    }

    [Fact]
    public async Task QuoteIsPricedOrRefused()
    {
        // The request body holds the plan and the coupon, and a full answer maps field by field to
        // the quote view.
        _server.On("/desktop/checkout/quote", 200,
            """{"currency":"USD","months":12,"amount_minor":12000,"discount_minor":2000,"final_amount_minor":10000}""");
        Assert.Equal(new CheckoutQuoteView("USD", 12, 12000, 2000, 10000), (await Api.QuoteCheckoutAsync("tok", "yearly", "SPRING")).Quote);
        Assert.Equal("""{"plan":"yearly","coupon":"SPRING"}""", _server.Sent.Last().Body);

        // A quote missing months and the other amounts is not a quote; it reports "error".
        _server.On("/desktop/checkout/quote", 200, """{"currency":"USD","final_amount_minor":10000}""");
        Assert.Equal("error", (await Api.QuoteCheckoutAsync("tok", "yearly", null!)).Reason);

        // The refusal detail is read from error.detail or from a top-level detail. A known coupon
        // code is kept and an unknown one becomes "coupon_generic". A 403 gives "not_allowed" with
        // no code.
        _server.On("/desktop/checkout/quote", 409, """{"error":{"detail":"coupon_expired"}}""");
        Assert.Equal(("coupon", "coupon_expired"), Refusal(await Api.QuoteCheckoutAsync("tok", "yearly", "OLD")));
        _server.On("/desktop/checkout/quote", 409, """{"detail":"coupon_brand_new"}""");
        Assert.Equal(("coupon", "coupon_generic"), Refusal(await Api.QuoteCheckoutAsync("tok", "yearly", "NEW")));
        _server.On("/desktop/checkout/quote", 403);
        Assert.Equal(("not_allowed", null), Refusal(await Api.QuoteCheckoutAsync("tok", "yearly", null!)));

        static (string?, string?) Refusal(CheckoutQuoteResult r) => (r.Reason, r.Code);
    }

    [Fact]
    public async Task CheckoutSettlesOrOpensAPage()
    {
        // settled true means nothing is left to pay, and a checkout_url means a page to open. An
        // answer with neither is not Ok.
        _server.On("/desktop/checkout", 200, """{"settled":true,"amount_minor":0}""");
        Assert.Equal(CheckoutOrderResult.SettledOrder(0), await Api.StartCheckoutAsync("tok", "monthly", null!));
        _server.On("/desktop/checkout", 200, """{"checkout_url":"https://pay.example/o/1","amount_minor":500}""");
        Assert.Equal(CheckoutOrderResult.Open("https://pay.example/o/1", 500), await Api.StartCheckoutAsync("tok", "monthly", null!));
        _server.On("/desktop/checkout", 200, """{"amount_minor":500}""");
        Assert.False((await Api.StartCheckoutAsync("tok", "monthly", null!)).Ok);
    }

    [Fact]
    public async Task TrialIsOfferedOnlyOnJsonTrue()
    {
        // Only a JSON true is an offer; the string "true" is not. Starting a trial is a POST, and
        // a 403 is false.
        _server.On("/desktop/trial", 200, """{"available":true}""");
        Assert.True(await Api.TrialOfferAsync("tok"));
        Assert.True(await Api.StartTrialAsync("tok"));
        Assert.Equal(HttpMethod.Post, _server.Sent.Last().Method);
        _server.On("/desktop/trial", 200, """{"available":"true"}""");
        Assert.False(await Api.TrialOfferAsync("tok"));
        _server.On("/desktop/trial", 403);
        Assert.False(await Api.StartTrialAsync("tok"));
    }

    [Fact]
    public async Task NetworkKeyIsOneEscapedSegment()
    {
        // The key "a/b" is escaped into one path segment, %2F, and sent by PUT with the body
        // unchanged. A 409 gives no data and "mandatory_locked".
        using var body = JsonDocument.Parse("""{"enabled":true}""");
        _server.On("/desktop/network/a%2Fb", 409);
        Assert.Equal((null, "mandatory_locked"), await Api.SetNetworkAsync("tok", "a/b", body.RootElement));
        Assert.Equal(HttpMethod.Put, _server.Sent.Last().Method);
        Assert.Equal("""{"enabled":true}""", _server.Sent.Last().Body);

        _server.On("/desktop/network/dns", 200, """{"key":"dns","enabled":true}""");
        Assert.Equal("dns", (await Api.SetNetworkAsync("tok", "dns", body.RootElement)).Data!.Value.GetProperty("key").GetString());
    }

    [Fact]
    public async Task ReferralClaimPrefersAKnownDetail()
    {
        // An unrecognised detail on a 400 becomes "unknown_code", and the code is trimmed before
        // it is sent. A known detail such as "own_code" is kept, and a 500 is "error".
        _server.On("/desktop/referral", 400, """{"detail":"whatever"}""");
        Assert.Equal((null, "unknown_code"), await Api.ClaimReferralAsync("tok", " FRIEND "));
        Assert.Equal("""{"code":"FRIEND"}""", _server.Sent.Last().Body);
        _server.On("/desktop/referral", 409, """{"detail":"own_code"}""");
        Assert.Equal((null, "own_code"), await Api.ClaimReferralAsync("tok", "MINE"));
        _server.On("/desktop/referral", 500);
        Assert.Equal((null, "error"), await Api.ClaimReferralAsync("tok", "X"));
    }

    [Fact]
    public async Task BroadcastsNeedACursorAndComeBackAsSent()
    {
        // An empty cursor returns null before any request is made.
        Assert.Null(await Api.GetBroadcastsAsync("tok", ""));
        Assert.Empty(_server.Sent);

        const string notes = """[{"title":"Hello","body":"b","created_at":"2026-12-01T00:00:00Z"}]""";
        _server.On("/desktop/broadcasts", 200, notes);
        // The array comes back as its raw JSON text, and the cursor is URL-escaped into the after
        // query.
        Assert.Equal(notes, (await Api.GetBroadcastsAsync("tok", "2026-11-30T00:00:00+00:00"))!.Value.GetRawText());
        Assert.Equal("?after=2026-11-30T00%3A00%3A00%2B00%3A00", _server.Sent.Last().Uri.Query);
    }

    [Fact]
    public async Task AvatarTransferStaysOnTheServersOwnPaths()
    {
        // An upload answer is accepted only when it names a path on the server itself; an absolute
        // URL to another host gives null.
        _server.On("/desktop/avatar", 200, """{"url":"/download/uploads/ab-1.png"}""");
        Assert.Equal("/download/uploads/ab-1.png", await Api.UploadAvatarAsync("tok", [1, 2]));
        _server.On("/desktop/avatar", 200, """{"url":"https://elsewhere.example/ab-1.png"}""");
        Assert.Null(await Api.UploadAvatarAsync("tok", [1, 2]));

        // A relative avatar path is resolved against the server's base address.
        _server.On("/download/uploads/ab-1.png", 200, "png");
        Assert.Equal("png"u8.ToArray(), await Api.DownloadAvatarAsync("/download/uploads/ab-1.png"));
        Assert.Equal("http://evmeno.test/download/uploads/ab-1.png", _server.Sent.Last().Uri.ToString());
        int sent = _server.Sent.Count;
        // A path with dot-dot segments and a protocol-relative address are both refused before any
        // request, so the count of sent requests stays the same.
        Assert.Null(await Api.DownloadAvatarAsync("/download/uploads/../secret.png"));
        Assert.Null(await Api.DownloadAvatarAsync("//elsewhere.example/download/uploads/a.png"));
        Assert.Equal(sent, _server.Sent.Count);
    }
}
