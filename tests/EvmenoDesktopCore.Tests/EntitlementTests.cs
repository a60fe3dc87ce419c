/*
 * Drives the entitlement flow against FakeServer: resolving which gate to show when there is no
 * licence, signing up and in, verifying a stored licence and saving licence files. Each
 * Entitlement and LicenseStore is built fresh over the same folder, so what one writes the next
 * reads. A path with no registered answer behaves as an unreachable server.
 */
namespace Evmeno.Desktop.Core.Tests;

public sealed class EntitlementTests : TempFolder
{
    /// <summary>
    /// Also serves as the masked-id example: ABCDEF123456 becomes ABCD…3456, the first four and
    /// last four characters.
    /// </summary>
    private const string Hwid = "ABCDEF123456";
    private readonly FakeServer _server = new();
    private LicenseStore Store() => new(Folder);
    /// <summary>
    /// Each call gets a new client on the shared FakeServer, so every request from every instance
    /// lands in _server.Sent.
    /// </summary>
    private Entitlement Entitlement() => new(_server.Client(), Store(), Hwid, "PC");

    /// <summary>
    /// Puts a licence and a status straight on disk, so a test can start from a signed-in state
    /// without a server round trip.
    /// </summary>
    private void SignedIn(string state = "active")
    {
        Store().SaveLicense(new LicenseRecord("tok", Hwid, "kid@example.com"));
        Store().SaveStatus(state, "2027-01-01", null!, state == "active");
    }

    [Theory]
    [InlineData("login", "login")]
    [InlineData("recover", "recover")]
    [InlineData("new_device", "signup")]
    public async Task WithoutALicenceTheServerNamesTheGate(string status, string gate)
    {
        // The resolve reply's status picks the gate, and new_device maps to signup.
        _server.On("/desktop/session/resolve", 200, $$"""{"status":"{{status}}"}""");
        var entitlement = Entitlement();
        // Before RunCheckAsync the state is unidentified/resolving.
        Assert.Equal(new RootState("unidentified", "resolving", null, null), entitlement.Current);

        await entitlement.RunCheckAsync();

        Assert.Equal(new RootState("unidentified", gate, null, null), entitlement.Current);
    }

    [Fact]
    public async Task SignupRefusesAnAddressWithoutAnAtBeforeAnyRequest()
    {
        // A missing @ is refused as "missing" with no request sent at all.
        var outcome = await Entitlement().SignupAsync("Kid", "kid.example.com", "");
        Assert.Equal(new ActivateOutcome(false, "missing"), outcome);
        Assert.Empty(_server.Sent);
    }

    [Fact]
    public async Task AcceptedSignupStoresTheLicenceAndTurnsActive()
    {
        _server.On("/desktop/activate", 200, """{"session_token":"tok","subscribed":true,"expires_at":"2027-01-01"}""")
            .On("/desktop/verify", 200, """{"ok":true,"state":"active","expires_at":"2027-01-01"}""");
        var entitlement = Entitlement();
        // The active state arrives through StateChanged after SignupAsync returns, so the test
        // waits on this source. The wait is capped at 10 s, and RunContinuationsAsynchronously
        // keeps the assertions off the raising thread.
        var active = new TaskCompletionSource<RootState>(TaskCreationOptions.RunContinuationsAsynchronously);
        entitlement.StateChanged += s => { if (s.Kind == "active") active.TrySetResult(s); };

        // The stored email is trimmed and lower-cased.
        var outcome = await entitlement.SignupAsync("Kid", " Kid@Example.com ", "");

        Assert.True(outcome.Ok);
        Assert.Equal(new LicenseRecord("tok", Hwid, "kid@example.com"), Store().LoadLicense());
        var state = await active.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("active", "ABCD…3456", "kid@example.com"), (state.License!.State, state.License.HwidMasked, state.License.Email));
        // The 59 passed to ApiClient by FakeServer.Client travels in the verify body as
        // app_version, and the session token is sent as a bearer header.
        Assert.Contains("\"app_version\":59", _server.Sent.Last(s => s.Uri.AbsolutePath.EndsWith("/verify")).Body);
        Assert.Equal("Bearer tok", _server.Sent.Last().Auth);
    }

    /// <summary>
    /// 401 and 403 map by status alone. A 409 is named by its error field, and a 409 without one is
    /// "busy". No licence is stored on any refusal.
    /// </summary>
    [Theory]
    [InlineData(401, "{}", "bad_credentials")]
    [InlineData(403, "{}", "revoked")]
    [InlineData(409, """{"error":"machine_registered_to_another_email"}""", "email_mismatch")]
    [InlineData(409, """{"error":"account_exists"}""", "account_exists")]
    [InlineData(409, "{}", "busy")]
    public async Task SignInRefusalsAreNamed(int status, string body, string reason)
    {
        _server.On("/desktop/login", status, body);
        Assert.Equal(new ActivateOutcome(false, reason), await Entitlement().SignInAsync("kid@example.com", "pw"));
        Assert.Null(Store().LoadLicense());
    }

    [Fact]
    public async Task UnreachableVerifyShowsOfflineWithTheLastGoodState()
    {
        // No verify answer is registered, so the call fails as unreachable: the state shows
        // offline and LastGood keeps the stored "active".
        SignedIn();
        var entitlement = Entitlement();
        await entitlement.RunCheckAsync();

        Assert.Equal(("offline", "active"), (entitlement.Current.Kind, entitlement.Current.LastGood));
    }

    [Fact]
    public async Task RevokedVerifyIsStoredButAHardwareMismatchIsNot()
    {
        SignedIn();
        // hwid_mismatch shows as revoked but leaves the stored status alone, whereas a 401 both
        // shows and stores revoked.
        _server.On("/desktop/verify", 200, """{"ok":false,"state":"hwid_mismatch"}""");
        var entitlement = Entitlement();
        await entitlement.RunCheckAsync();
        Assert.Equal("revoked", entitlement.Current.Kind);
        Assert.Equal("active", Store().LoadStatus()!.State);

        _server.On("/desktop/verify", 401, "");
        await entitlement.RunCheckAsync();
        Assert.Equal("revoked", entitlement.Current.Kind);
        Assert.Equal("revoked", Store().LoadStatus()!.State);
    }

    [Fact]
    public void LicenceStoreSavesLoadsAndClears()
    {
        var store = Store();
        // With nothing saved there is no status view.
        Assert.Null(store.ToStatusView());
        SignedIn();

        Assert.Equal(new LicenseRecord("tok", Hwid, "kid@example.com"), store.LoadLicense());
        Assert.Equal(new LicenseStatusView("active", "2027-01-01", true, "ABCD…3456", "kid@example.com"), store.ToStatusView());

        // Clearing removes the licence file only; the saved status survives.
        Assert.True(store.ClearLicense());
        Assert.Null(store.LoadLicense());
        Assert.Equal("active", store.LoadStatus()!.State);

        // An empty session token makes the whole licence read as absent.
        File.WriteAllText(Path.Combine(Folder, "license.json"), """{"session_token":"","hwid":"x","email":"e"}""");
        Assert.Null(store.LoadLicense());
    }
}
