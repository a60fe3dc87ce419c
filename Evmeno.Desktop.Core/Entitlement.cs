/*
 * Keeps the app's entitlement state as one RootState built from a saved license and online checks,
 * and raises StateChanged only when that state really changes. Construction derives a local state
 * from the store, then StartAsync republishes it and runs a check that may resolve a session gate,
 * verify the saved token or fall back to an offline view. Signup, sign-in and recovery normalize
 * the email, call the API, then save the license and status before firing a detached check.
 */
namespace Evmeno.Desktop.Core;

using System.Threading.Tasks;

/// `Gate` — where a `Kind == "unidentified"` state landed. Wire strings, never an enum.
public sealed record RootState(string Kind, string? Gate, LicenseStatusView? License, string? LastGood);

/// <summary>
/// On success Reason is null; on failure it holds a wire string such as "missing" or "error".
/// </summary>
public sealed record ActivateOutcome(bool Ok, string? Reason);

/// Online activation and handoff/state read. Offline is a displayed state, never
/// a gate. Routing follows the structured reason — the message is for humans.
public sealed class Entitlement
{
    private readonly ApiClient _api;
    private readonly LicenseStore _store;
    private readonly string _hwid;
    private readonly string _machineName;
    private RootState _current;
    /// <summary>
    /// Set while RunCheckAsync runs, so a second call returns at once instead of starting another
    /// check.
    /// </summary>
    private bool _checking;

    public event Action<RootState>? StateChanged;

    public RootState Current => _current;

    public Entitlement(ApiClient api, LicenseStore store, string hwid, string machineName)
    {
        _api = api;
        _store = store;
        _hwid = hwid;
        _machineName = machineName;
        _current = LocalState();
    }

    private RootState LocalState()
    {
        if (_store.LoadLicense() is null)
        {
            return new RootState("unidentified", "resolving", null, null);
        }
        return new RootState("checking", null, _store.ToStatusView(), null);
    }

    private void Publish(RootState next)
    {
        // Records compare by value, so republishing an equal state raises no event.
        if (_current == next)
        {
            return;
        }
        _current = next;
        if (StateChanged is not null) StateChanged(next);
    }

    public async Task StartAsync()
    {
        Publish(LocalState());
        await RunCheckAsync();
    }

    /// <summary>
    /// A verify that reports "inactive" publishes and saves nothing, and a hardware-id mismatch
    /// publishes "revoked" without saving status. Any other result is saved before publishing, so
    /// the store and the published view agree.
    /// </summary>
    public async Task RunCheckAsync()
    {
        if (_checking) return;
        _checking = true;
        try
        {
            LicenseRecord? lic = _store.LoadLicense();
            if (lic is null || string.IsNullOrEmpty(lic.SessionToken))
            {
                SessionGate gate = await _api.ResolveSessionAsync(_hwid);
                Publish(new RootState("unidentified", GateWire(gate), null, null));
                return;
            }

            VerifyResult v = await _api.VerifyAsync(lic.SessionToken, _hwid);
            if (v.NetworkFailed)
            {
                Publish(Offline(lic.Email));
                return;
            }
            if (v.State == "inactive")
            {
                return;
            }
            if (v.HwidMismatch)
            {
                Publish(WithLicense("revoked"));
                return;
            }

            _store.SaveStatus(v.State, v.ExpiresAt, v.GraceEndsAt, v.Ok);
            if (v.State == "revoked")
            {
                Publish(WithLicense("revoked"));
                return;
            }
            Publish(WithLicense(v.Ok ? "active" : "lapsed"));
        }
        catch (Exception)
        {
            // A failed check leaves the current state as it is.
        }
        finally
        {
            _checking = false;
        }
    }

    public async Task<ActivateOutcome> SignupAsync(string name, string email, string phone)
    {
        string address = (email ?? "").Trim().ToLowerInvariant();
        if (!address.Contains('@'))
        {
            return new ActivateOutcome(false, "missing");
        }
        ActivationResult result = await _api.ActivateAsync(address, _hwid, _machineName, name, phone);
        return AfterActivation(result, address);
    }

    /// `password == null` means entitlement lookup, not sign-in.
    public async Task<ActivateOutcome> SignInAsync(string email, string? password)
    {
        string address = (email ?? "").Trim().ToLowerInvariant();
        if (!address.Contains('@'))
        {
            return new ActivateOutcome(false, "missing");
        }
        // A null or empty password does an entitlement lookup through activation without name or
        // phone; any other password signs in.
        ActivationResult result = string.IsNullOrEmpty(password)
            ? await _api.ActivateAsync(address, _hwid, _machineName, null, null)
            : await _api.LoginAsync(address, password, _hwid);
        return AfterActivation(result, address);
    }

    public Task<ActivateOutcome> RecoverAsync(string email) => SignInAsync(email, null);

    /// <summary>
    /// If a check is already running, the inner call returns at once and this yields the state as
    /// it stands, not the result of that check.
    /// </summary>
    public async Task<RootState> RecheckAsync()
    {
        await RunCheckAsync();
        return _current;
    }

    private ActivateOutcome AfterActivation(ActivationResult result, string email)
    {
        if (!result.Ok)
        {
            return new ActivateOutcome(false, ReasonWire(result.Reason!.Value));
        }
        // The session token is assumed present when activation reports Ok.
        if (!_store.SaveLicense(new LicenseRecord(result.SessionToken!, _hwid, email)))
        {
            return new ActivateOutcome(false, "error");
        }
        // A subscribed result is stored as "active" and any other as "expired", with no grace end.
        _store.SaveStatus(result.Subscribed ? "active" : "expired", result.ExpiresAt, null, result.Subscribed);
#pragma warning disable CS4014 // a detached check — we return connected and the next poll classifies it
        // If a check is already running, this call returns at once and no new check follows.
        RunCheckAsync();
#pragma warning restore CS4014
        return new ActivateOutcome(true, null);
    }

    private RootState WithLicense(string kind)
    {
        // With no stored status, an empty view stands in so the published state still carries a
        // license.
        LicenseStatusView? license = _store.ToStatusView() ??
            new LicenseStatusView(null, null, false, null, null);
        return new RootState(kind, null, license, null);
    }

    private RootState Offline(string? email)
    {
        // The last good state comes from the stored status and is null if nothing was saved.
        string? lastGood = _store.LoadStatus()?.State;
        LicenseStatusView view = _store.ToStatusView() ??
            new LicenseStatusView(lastGood, null, false, null, email);
        return new RootState("offline", null, view, lastGood);
    }

    /// <summary>
    /// Any value other than Login or Recover maps to "signup".
    /// </summary>
    private static string GateWire(SessionGate g) => g switch
    {
        SessionGate.Login => "login",
        SessionGate.Recover => "recover",
        _ => "signup",
    };

    /// <summary>
    /// BadResponse and any unlisted reason both map to "error".
    /// </summary>
    private static string ReasonWire(ActivationReason r) => r switch
    {
        ActivationReason.Missing => "missing",
        ActivationReason.Network => "network",
        ActivationReason.Revoked => "revoked",
        ActivationReason.EmailMismatch => "email_mismatch",
        ActivationReason.Busy => "busy",
        ActivationReason.BadCredentials => "bad_credentials",
        ActivationReason.AccountExists => "account_exists",
        ActivationReason.BadResponse => "error",
        _ => "error",
    };
}
