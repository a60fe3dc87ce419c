/*
 * Connects a WebView2 page to the desktop services: the page posts requests, and the desktop
 * answers each one and pushes events without being asked. OnMessage parses each posted JSON
 * message and finds its channel in a handler table. That table is built in the constructor, and
 * the mode and lock tables are merged into it afterwards. The handler is awaited, and the reply
 * carries the same seq with ok, result and error. Program-lock and keyword changes are written as
 * request files, while the views read the files the guardian accepted. Three WinForms timers run
 * background work: entitlement and dashboard polling, dashboard settling after an action, and
 * broadcast balloons.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Evmeno.Desktop.Core;

namespace Evmeno.Shell;

/// <summary>The desktop-to-page contract. The desktop is the single owner of every piece of
/// shared logic — blocking, self-block, billing, update, policy, lock — so the page asks and
/// reacts but decides nothing: a value replicated into the page is a value that can drift from
/// the one the desktop enforces.</summary>
internal sealed class Bridge
{
    /// <summary>
    /// Every reply and pushed event goes out through this web view's PostWebMessageAsJson.
    /// </summary>
    private readonly CoreWebView2 _core;
    /// <summary>
    /// Parent window for the save and open file dialogs; it can be null, and the dialogs then open
    /// without an owner.
    /// </summary>
    private readonly IWin32Window? _owner;
    /// <summary>
    /// Maps a channel name to its async handler. Keys are compared ordinally, so a channel must
    /// match exactly, including case.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers;

    /// <summary>
    /// The self-block service over the store in the shared state folder. The export, import, add
    /// and delete handlers all go through it.
    /// </summary>
    private readonly SelfBlockService _blocks;
    /// <summary>
    /// apps:describe keeps at most this many string values, so one request can hand
    /// InstalledApps.Describe at most 1000 entries.
    /// </summary>
    private const int MaxDescribedValues = 1000;

    /// <summary>
    /// PollInterval picks among these three intervals, in milliseconds.
    /// </summary>
    private const int PollActiveMs = 3000;
    private const int PollUnsettledMs = 3000;
    private const int PollFastMs = 3000;
    /// <summary>
    /// How long StartCheckoutWatch keeps the fast interval after a checkout: 180,000 ms, or three
    /// minutes.
    /// </summary>
    private const long CheckoutWatchMs = 180_000;

    private readonly LicenseStore _license;
    private readonly Entitlement _entitlement;
    private readonly AvatarService _avatar;
    private readonly DashboardFeed _dashboard;
    /// <summary>
    /// Unix-millisecond deadline of the checkout watch. It is 0 when no watch is running, because
    /// Now() is always past 0.
    /// </summary>
    private long _checkoutWatchUntil;

    /// <summary>
    /// Raised by SetTheme only after the new theme has been written to the theme record.
    /// </summary>
    public event Action<WindowTheme>? ThemeChanged;

    /// <summary>
    /// The one state folder shared by the self-block store, the license, the avatar cache, the
    /// arming and update files, the protection probe and the request files.
    /// </summary>
    private readonly string _stateDir = SelfBlockStore.DefaultStateDir;
    /// <summary>
    /// One API client, shared by the entitlement, the avatar service and the handlers that call the
    /// server directly.
    /// </summary>
    private readonly ApiClient _api = new(null, null, 59);
    /// <summary>
    /// Started by Acted. Its tick stops it once the dashboard is no longer settling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _settle = new();
    private readonly ThemeRecord _theme = new(ShellPrefs.Folder);

    /// <summary>
    /// Starts the broadcast timer, which the constructor does not start. The first tick comes after
    /// BroadcastFirstPollMs. That tick then sets the regular interval, so every later poll is
    /// BroadcastPollMs apart.
    /// </summary>
    public void StartBroadcasts()
    {
        _broadcastPoll.Tick += async (_, _) =>
        {
            // Setting the interval inside the tick turns the first 20-second delay into the
            // 5-minute cycle for every tick after it.
            _broadcastPoll.Interval = BroadcastPollMs;
            await PollBroadcastsAsync();
        };
        _broadcastPoll.Start();
    }

    /// <summary>
    /// Holds the created_at text of the newest broadcast already shown. It is sent as the cursor,
    /// so only newer broadcasts come back.
    /// </summary>
    private static readonly string BroadcastCursorFile =
        Path.Combine(ShellPrefs.Folder, "broadcasts-after.txt");
    private const int BroadcastFirstPollMs = 20_000;
    private const int BroadcastPollMs = 300_000;
    private const int BalloonMs = 15_000;

    /// <summary>
    /// The timer starts at the first-poll delay; the tick handler changes it afterwards.
    /// </summary>
    private readonly System.Windows.Forms.Timer _broadcastPoll = new() { Interval = BroadcastFirstPollMs };
    /// <summary>
    /// The tick handler is an async lambda, so the timer can fire again while a poll is still
    /// waiting on the network. This flag makes the overlapping tick return at once.
    /// </summary>
    private bool _broadcastBusy;

    private async Task PollBroadcastsAsync()
    {
        if (_broadcastBusy) return;
        _broadcastBusy = true;
        try
        {
            var cursor = ReadCursor();
            // When there is no cursor, the current UTC time is stored in round-trip "O" format and
            // nothing is shown. A first run therefore shows only broadcasts created after it, not
            // the whole backlog.
            if (cursor is null) { WriteCursor(DateTimeOffset.UtcNow.ToString("O")); return; }
            // Token() gives an empty string when no license is stored, so the request still goes
            // out.
            var feed = await _api.GetBroadcastsAsync(Token(), cursor);
            // A null feed shows nothing and leaves the cursor as it is.
            if (feed is not JsonElement list) return;
            string? newest = null;
            foreach (var item in list.EnumerateArray())
            {
                // A missing or non-string title or body is read as empty text.
                var title = item.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString()!
                    : "";
                var body = item.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                    ? b.GetString()!
                    : "";
                // Each item that has a string created_at replaces newest, so the cursor ends at
                // the last such item in feed order.
                if (item.TryGetProperty("created_at", out var c) && c.ValueKind == JsonValueKind.String)
                    newest = c.GetString();
                // An empty title is replaced by a fixed title in the page language, because Notify
                // uses the title as its fallback text.
                Notify(title.Length > 0 ? title : CurrentLang() == "en" ? "A message from Evmeno" : "رسالة من تابع", body);
            }
            // The cursor moves only when some item had a created_at. Otherwise the next poll sends
            // the same cursor again.
            if (newest is not null) WriteCursor(newest);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or HttpRequestException or OperationCanceledException)
        {
            // Unreadable cursor or a down network: the tick is skipped, the next one tries again.
        }
        finally { _broadcastBusy = false; }
    }

    /// <summary>
    /// Each broadcast gets its own tray icon and balloon. The icon is then hidden and disposed by a
    /// one-shot timer, so icons do not pile up in the notification area.
    /// </summary>
    private static void Notify(string title, string body)
    {
        var icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Information,
            Visible = true,
            BalloonTipTitle = title,
            BalloonTipText = body.Length > 0 ? body : title,
        };
        icon.ShowBalloonTip(BalloonMs);
        // The cleanup waits 20 seconds, longer than the 15-second balloon, so the balloon is not
        // removed while it is still showing.
        var cleanup = new System.Windows.Forms.Timer { Interval = 20_000 };
        cleanup.Tick += (_, _) =>
        {
            // The timer is stopped first so this cleanup runs only once.
            cleanup.Stop();
            cleanup.Dispose();
            icon.Visible = false;
            icon.Dispose();
        };
        cleanup.Start();
    }

    /// <summary>
    /// A missing, blank or unreadable cursor file all read as null. PollBroadcastsAsync treats null
    /// as a first run and writes a new cursor.
    /// </summary>
    private static string? ReadCursor()
    {
        try
        {
            if (!File.Exists(BroadcastCursorFile)) return null;
            var text = File.ReadAllText(BroadcastCursorFile).Trim();
            return text.Length > 0 ? text : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder on demand. A write failure is not caught here; it reaches the catch in
    /// PollBroadcastsAsync.
    /// </summary>
    private static void WriteCursor(string value)
    {
        Directory.CreateDirectory(ShellPrefs.Folder);
        File.WriteAllText(BroadcastCursorFile, value);
    }

    /// <summary>
    /// Wires every service over the one state folder, then builds the handler table. StateChanged
    /// is subscribed before StartAsync so the first entitlement state already reaches the page. The
    /// poll timer starts last, after the handlers it serves exist.
    /// </summary>
    public Bridge(CoreWebView2 core, IWin32Window? owner = null)
    {
        _core = core;
        _owner = owner;
        _blocks = new SelfBlockService(new SelfBlockStore(_stateDir));
        _license = new LicenseStore(_stateDir);
        _entitlement = new Entitlement(
            _api, _license, MachineIdentity.Hwid(),
            MachineIdentity.MachineName());
        _avatar = new AvatarService(_api, new AvatarCache(_stateDir), owner);
        // The dashboard reads arming, update and protection status through these callbacks, and
        // pushes its events to the page through Emit.
        _dashboard = new DashboardFeed(
            () => ArmingStateJson(),
            () => UpdateStateJson(),
            () => ProtectionProbe.Status(_stateDir),
            (webEvent, payload) => Emit(webEvent, payload));
        // Every entitlement change pushes the new root state to the page and starts a settle, so
        // the panel follows what changed.
        _entitlement.StateChanged += state =>
        {
            Emit("evt:root-state", RootStateJson(state));
            Acted();
        };
        _handlers = new(StringComparer.Ordinal)
        {
            ["app:get-info"] = Sync(_ => new { version = AppVersion, platform = "win32" }),
            ["app:get-machine-id"] = Sync(_ => MachineFacts.MachineId(MachineIdentity.Hwid())),
            ["app:get-machine-info"] = Sync(_ => MachineFacts.MachineInfo(MachineIdentity.MachineName())),
            ["lang:get"] = Sync(_ => ReadLang()),
            ["lang:set"] = Sync(a => { WriteLang(Arg(a, 0).GetString() ?? "ar"); return null; }),
            ["theme:set"] = Sync(a => { SetTheme(Arg(a, 0)); return null; }),
            ["activation:root-state"] = Sync(_ => RootStateJson(_entitlement.Current)),
            ["activation:signup"] = async a =>
            {
                // The first argument is an object. Any missing field is sent as an empty string.
                var p = Arg(a, 0);
                var result = await _entitlement.SignupAsync(Str(p, "name") ?? "", Str(p, "email") ?? "",
                    Str(p, "phone") ?? "");
                // Once signup has produced a session token, any avatar picked before signup is
                // uploaded with it.
                if (result.Ok)
                    _avatar.UploadPending(Token());
                var referral = Str(p, "referral");
                // The referral claim is fire-and-forget. Its outcome does not change the signup
                // answer.
                if (result.Ok && !string.IsNullOrWhiteSpace(referral))
                    _ = _api.ClaimReferralAsync(Token(), referral);
                // A successful signup may arm the guardian at once, subject to the same gate as
                // the arm handler.
                if (result.Ok) MaybeAutoArm();
                return OutcomeJson(result);
            },
            ["activation:signin"] = async a =>
            {
                // The second argument is optional; any non-string value is passed on as null.
                var result = await _entitlement.SignInAsync(Arg(a, 0).GetString() ?? "",
                    Arg(a, 1).ValueKind == JsonValueKind.String ? Arg(a, 1).GetString() : null);
                if (result.Ok) MaybeAutoArm();
                return OutcomeJson(result);
            },
            ["activation:recover"] = async a => OutcomeJson(await _entitlement.RecoverAsync(Arg(a, 0).GetString() ?? "")),
            ["activation:recheck"] = async _ => RootStateJson(await _entitlement.RecheckAsync()),
            ["self:get-blocks"] = Sync(_ => ToJson(_blocks.View())),
            ["self:add-block"] = Sync(AddBlock),
            ["self:delete-block"] = Sync(DeleteBlock),
            ["self:export-blocks"] = Sync(ExportBlocks),
            ["self:import-blocks"] = Sync(ImportBlocks),
            // The installed apps the picker offers. Enumerated off the UI thread because
            // reading every icon is the slow part.
            ["apps:list"] = async _ => (await Task.Run(InstalledApps.List))
                .Select(e => new { name = e.Name, exe = e.Exe, value = e.Value, folder = e.Folder, running = e.Running, icon = e.Icon })
                .ToList(),
            ["apps:describe"] = async a =>
            {
                // A non-array argument gives an empty list. Non-string entries are dropped, and at
                // most MaxDescribedValues entries are kept.
                var arg = Arg(a, 0);
                var values = arg.ValueKind == JsonValueKind.Array
                    ? arg.EnumerateArray()
                        .Where(v => v.ValueKind == JsonValueKind.String)
                        .Select(v => v.GetString()).Take(MaxDescribedValues).ToList()
                    : [];
                // Describing runs on the thread pool, so it does not block the UI thread.
                return await Task.Run(() => InstalledApps.Describe(values));
            },
            ["status:get"] = async _ =>
            {
                // A null status is turned into an exception, which OnMessage sends back as ok
                // false with this message.
                var reply = await _dashboard.ReadStatusAsync();
                return reply?.ToWire()
                    ?? throw new InvalidOperationException("the protection status could not be read");
            },
            ["protection:arming-state"] = Sync(_ => ArmingStateJson()),
            ["protection:arm"] = Sync(_ => ArmJson()),
            ["uninstall:verify"] = async a => await UninstallJson(Arg(a, 0)),
            ["pause:status"] = async _ => PauseStatusJson(await GuardianPipe.StatusAsync()),
            ["pause:set-password"] = async a => PauseSetJson(
                await GuardianPipe.SetPasswordAsync(Arg(a, 0).GetString() ?? "", CurrentArg(a))),
            ["pause:pause"] = async a => PauseActed(await GuardianPipe.PauseAsync(Arg(a, 0).GetString() ?? "")),
            ["pause:resume"] = async a => PauseActed(await GuardianPipe.ResumeAsync(Arg(a, 0).GetString() ?? "")),
            ["account:get"] = async _ =>
            {
                // The token can be empty, in which case the server decides the answer.
                var token = Token();
                var account = await _api.GetAccountAsync(token);
                // With no account, the page gets a null result.
                if (account is null) return null;
                // A server-side avatar URL is handed to the avatar service, together with the
                // token, so the local cache can follow it.
                if (account.AvatarUrl is not null) _avatar.SyncFromServer(token, account.AvatarUrl);
                return new
                {
                    name = account.Name,
                    email = account.Email,
                    phone = account.Phone,
                    avatarUrl = account.AvatarUrl,
                    avatar = _avatar.CachedDataUrl(),
                    plan = account.Plan,
                    expiresAt = account.ExpiresAt,
                    lifetime = account.Lifetime,
                    hasPassword = account.HasPassword,
                    hasRemovalPassword = account.HasRemovalPassword,
                    state = account.State,
                };
            },
            ["network:get"] = async _ => (await _api.GetNetworkAsync(Token()))!,
            ["referral:get"] = async _ => (await _api.GetReferralAsync(Token()))!,
            ["account:devices"] = async _ => (await _api.GetAccountDevicesAsync(Token()))!,
            // A failure reason comes back as a string; no string means the request went through.
            ["account:forgot-password"] = async a =>
            {
                // A null reason means the request went through; any string is the failure reason.
                var sent = await _api.ForgotPasswordAsync(Arg(a, 0).GetString() ?? "");
                return sent is not null ? new { ok = false, reason = sent } : (object)new { ok = true };
            },
            ["account:reset-password"] = async a =>
            {
                var p = Arg(a, 0);
                // Any missing field is sent as an empty string, and the server judges it.
                var result = await _api.ResetPasswordAsync(Str(p, "email") ?? "",
                    Str(p, "code") ?? "", Str(p, "password") ?? "");
                return result is not null ? new { ok = false, reason = result } : (object)new { ok = true };
            },
            ["referral:claim"] = async a =>
            {
                // The claim returns either data or a failure, and the page gets whichever one is
                // set.
                var (data, failure) = await _api.ClaimReferralAsync(Token(), Arg(a, 0).GetString() ?? "");
                return failure is not null ? new { failure } : (object)new { data };
            },
            ["network:set"] = async a => await SetNetwork(a),
            ["account:set-password"] = async a => PasswordJson(
                await _api.SetAccountPasswordAsync(Token(), Arg(a, 0).GetString() ?? "", CurrentArg(a))),
            ["account:sign-out"] = async _ => await SignOut(),
            ["account:forget"] = Sync(_ => Forget()),
            ["account:redeem-key"] = async a => await RedeemKey(Arg(a, 0).GetString()),
            ["avatar:pick-source"] = Sync(_ => PickJson(_avatar.PickSource())),
            ["avatar:apply-signup"] = Sync(a => ApplySignup(a)),
            ["avatar:apply-change"] = async a => await ApplyChange(a),
            ["avatar:discard-source"] = Sync(_ => { _avatar.Discard(); return null; }),
            ["billing:quote"] = async a => await QuoteCheckout(Arg(a, 0).GetString(), Arg(a, 1)),
            ["billing:start-checkout"] = async a => await StartCheckout(Arg(a, 0).GetString(), Arg(a, 1)),
            ["billing:cancel-watch"] = Sync(_ => { CancelCheckoutWatch(); return null; }),
            ["billing:trial-offer"] = async _ => await _api.TrialOfferAsync(Token() ?? ""),
            ["billing:start-trial"] = async _ => new { ok = await _api.StartTrialAsync(Token() ?? "") },
            // The support notice's own acknowledgement, so it is shown once. Owned by the
            // protection, not the web view's storage.
            ["notice:support-done"] = Sync(_ => SupportNotice.IsDone(SelfBlockStore.DefaultStateDir)),
            ["notice:support-mark"] = Sync(_ => SupportNotice.MarkDone(SelfBlockStore.DefaultStateDir)),
            ["update:get-state"] = Sync(_ => UpdateStateJson()),
            // The manifest request, the signature check, the download and the swap
            // are done by the protection's own updater. The view is read from the
            // state file, whatever path the user reached it by.
            ["update:check"] = Sync(_ => UpdateStateJson()),
            ["update:apply"] = Sync(_ => UpdateStateJson()),
            ["update:install"] = Sync(_ => UpdateStateJson()),
            ["pc:get-policy"] = Sync(_ => new { mode = new { kind = "user" }, elevated = 0 }),
            ["pc:get-usage-today"] = Sync(_ => null),
            ["pc:get-usage-week"] = Sync(_ => null),
        };
        // The mode and lock tables are merged with the indexer, so an entry with the same channel
        // name replaces the earlier one.
        foreach (var (channel, handler) in ModeHandlers()) _handlers[channel] = handler;
        foreach (var (channel, handler) in LockHandlers()) _handlers[channel] = handler;
        // The entitlement start is not awaited. The constructor returns while the first check is
        // still running.
        _entitlement.StartAsync();
        // Polling starts at the fast interval. Each tick then picks the next interval through
        // PollInterval.
        _poll.Interval = PollFastMs;
        _poll.Tick += (_, _) =>
        {
            // Each tick starts an entitlement check without waiting and advances the dashboard
            // feed.
            _ = _entitlement.RunCheckAsync();
            _dashboard.Tick();
            var next = PollInterval();
            // The interval is assigned only when it differs from the current one.
            if (_poll.Interval != next) _poll.Interval = next;
        };
        _poll.Start();
        // While the feed is still settling after an action, it is followed once a second.
        _settle.Interval = DashboardFeed.SettleTickMs;
        // Each settle tick either stops the timer, once settling has ended, or asks the feed to
        // follow once more.
        _settle.Tick += (_, _) => { if (!_dashboard.Settling) _settle.Stop(); else _ = _dashboard.FollowAsync(); };
    }

    /// <summary>
    /// A field initializer, so it runs before the constructor body even though it is declared below
    /// it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _poll = new();

    /// <summary>One actuation: what the page just did is as good as a signal. The wait runs
    /// either way, so the panel settles on what actually happened.</summary>
    private void Acted()
    {
        // Stopping before starting restarts the settle timer from zero, even if it was already
        // running from an earlier action.
        _ = _dashboard.ActedAsync();
        _settle.Stop();
        _settle.Start();
    }

    /// <summary>A pause is a protection state, so only a change that actually moved it settles.</summary>
    private object? PauseActed(JsonElement? reply)
    {
        // An ok reply settles. Any other reply asks the feed to follow once, so the panel still
        // shows the real state.
        if (ReplyOk(reply)) Acted();
        else _ = _dashboard.FollowAsync();
        return PauseActJson(reply);
    }

    /// <summary>Whether the guardian's reply carries <c>ok: true</c>.</summary>
    private static bool ReplyOk(JsonElement? reply) =>
        reply is { } value && value.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    /// <summary>How long to wait before asking again: fast while a purchase is being watched,
    /// otherwise by whether the entitlement is active.</summary>
    private int PollInterval()
    {
        // The checkout watch is checked first, so while it runs the fast interval wins whatever
        // the entitlement kind is.
        if (Now() < _checkoutWatchUntil) return PollFastMs;
        if (_entitlement.Current.Kind == "active") return PollActiveMs;
        return PollUnsettledMs;
    }

    /// <summary>
    /// Handler failures are caught and sent back as ok false with the exception message. A message
    /// that is not valid JSON is dropped without any reply.
    /// </summary>
    public async void OnMessage(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (JsonException) { return; }
        // Only objects carrying the marker are handled. Anything else posted into the view is
        // ignored.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("__evmeno", out _)) return;
        // The page's sequence number is echoed back so it can match this reply to its request;
        // without one it is 0.
        var seq = msg.TryGetProperty("seq", out var s) ? s.GetInt32() : 0;
        // A channel with no handler still gets a reply: ok true with a null result.
        var channel = msg.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : "";
        // Cloned out of the document before any await: the args element view does not
        // outlive the call that produced it.
        var args = msg.TryGetProperty("args", out var a) ? a.Clone() : default;
        object? result = null;
        bool ok = true;
        string? error = null;
        try
        {
            if (_handlers.TryGetValue(channel, out var handler))
                result = await handler(args);
        }
        catch (Exception ex) { ok = false; error = ex.Message; }
        // Every reply has the same shape, whether it succeeded or failed, so the page can tell
        // replies from events by the reply marker.
        _core.PostWebMessageAsJson(JsonSerializer.Serialize(new { __evmenoReply = true, seq, ok, result, error }));
    }

    /// <summary>Pushes an event the page applies without asking.</summary>
    private void Emit(string @event, object? payload) =>
        _core.PostWebMessageAsJson(JsonSerializer.Serialize(new { __evmenoEvent = true, @event, payload }));

    /// <summary>
    /// Three payload shapes: unidentified carries the gate, offline carries the license and
    /// lastGood, and every other kind carries only the license.
    /// </summary>
    private static object RootStateJson(RootState s) => s.Kind switch
    {
        "unidentified" => new { kind = "unidentified", gate = s.Gate },
        "offline" => new { kind = "offline", license = LicenseJson(s.License), lastGood = s.LastGood },
        _ => new { kind = s.Kind, license = LicenseJson(s.License) },
    };

    /// <summary>What a page may hold about a license — never the credential itself, which exists
    /// only as the masked evidence the page shows and in the desktop's own private record.</summary>
    private static object? LicenseJson(LicenseStatusView? v) =>
        v is null ? null : new
        {
            state = v.State,
            expiresAt = v.ExpiresAt,
            ok = v.Ok,
            hwidMasked = v.HwidMasked,
            email = v.Email,
        };

    /// <summary>
    /// The success case carries a null reason, so the page always finds the same two fields.
    /// </summary>
    private static object OutcomeJson(ActivateOutcome o) =>
        o.Ok ? new { ok = true, reason = (string?)null } : new { ok = false, reason = o.Reason };

    /// <summary>The update state as the page reads it: the protection's own file, not a value
    /// the shell computed — so opening the panel cannot itself change what the state is, and a
    /// state written in another session is the one shown here.</summary>
    private object? UpdateStateJson()
    {
        // The update file is read with this build's version and the current time as inputs, so the
        // view is the file's content as of now.
        var state = new UpdateStateFile(_stateDir).Read(AppVersion, Now());
        return new
        {
            status = state.Status,
            version = state.Version,
            currentVersion = state.CurrentVersion,
            notes = state.Notes,
            mandatory = state.Mandatory,
            percent = state.Percent,
            checkedAt = state.CheckedAt,
            pollSeq = state.PollSeq,
        };
    }

    /// <summary>
    /// Gathers facts from the bundle, the arming file, the stored license, the running guardian and
    /// the process elevation, in the order ArmingFacts takes them.
    /// </summary>
    private ArmingFacts GatherArmingFacts() => new(
        true, GuardianArm.BundledExists,
        new ArmingFile(_stateDir).RemovalPasswordEverSet(),
        _license.LoadLicense() is not null,
        ProtectionProbe.GuardianRunning(_stateDir),
        ProtectionProbe.Elevated(), ProtectionProbe.CanElevate());

    /// <summary>The arming decision as the page reads it.</summary>
    private object? ArmingStateJson()
    {
        var decision = ArmingGate.Decide(GatherArmingFacts());
        // A not-eligible decision also names its blocker; every other kind is sent as its name
        // alone.
        return decision.Kind is ArmingKind.NotEligible
            ? new { kind = "not_eligible", blocker = ArmingGate.BlockerWire(decision.Blocker!.Value) }
            : new { kind = ArmingGate.KindWire(decision.Kind) };
    }

    /// <summary>Arms silently when the gate allows it. A declined prompt is recorded so it is
    /// not asked again right away.</summary>
    public void MaybeAutoArm()
    {
        // A recent decline stops it before the gate is even consulted, so the user is not prompted
        // again right away.
        if (GuardianArm.AutoArmRecentlyDeclined()) return;
        var kind = ArmingGate.Decide(GatherArmingFacts()).Kind;
        // Only FirstRun and Rearm lead to arming; every other kind returns without acting.
        if (kind is not (ArmingKind.FirstRun or ArmingKind.Rearm)) return;
        // A failure that is neither Armed nor Declined is neither settled nor recorded, so a later
        // call may try again.
        var result = GuardianArm.Arm();
        if (result == GuardianArm.Result.Armed) Acted();
        else if (result == GuardianArm.Result.Declined) GuardianArm.RecordAutoArmDeclined();
    }

    /// <summary>
    /// Unlike MaybeAutoArm, this arms on the page's request, ignores a recent decline and reports
    /// the outcome.
    /// </summary>
    private object? ArmJson()
    {
        var kind = ArmingGate.Decide(GatherArmingFacts()).Kind;
        // When the gate does not allow arming, the page only gets the current arming state back.
        if (kind is not (ArmingKind.FirstRun or ArmingKind.Rearm))
            return ArmingStateJson();
        var result = GuardianArm.Arm();
        // A declined or failed arm changes no state, so one follow is enough in place of a full
        // settle.
        if (result == GuardianArm.Result.Armed) Acted();
        else _ = _dashboard.FollowAsync();
        var kindName = result switch
        {
            GuardianArm.Result.Armed => "armed",
            GuardianArm.Result.Declined => "declined",
            _ => "failed",
        };
        // The current arming state is returned alongside the result, so the page can show the
        // gate's verdict after an attempt.
        return new { kind = "arm-result", result = kindName, arming = ArmingStateJson() };
    }

    /// <summary>Removes the guardian once the server accepts the removal password.</summary>
    private async Task<object?> UninstallJson(JsonElement arg)
    {
        // A non-string argument is treated as an empty password, and the server is left to reject
        // it.
        var password = arg.ValueKind == JsonValueKind.String ? arg.GetString() ?? "" : "";
        if (!await _api.VerifyUninstallPasswordAsync(Token(), password))
            return new { ok = false, reason = "invalid" };
        // The removal runs only after the server has accepted the password.
        var result = GuardianArm.Uninstall();
        // A settle starts whatever the removal result was.
        Acted();
        // The removal reports success with the Armed value, which the page receives as removed.
        var resultName = result switch
        {
            GuardianArm.Result.Armed => "removed",
            GuardianArm.Result.Declined => "declined",
            _ => "failed",
        };
        return new { ok = result == GuardianArm.Result.Armed, result = resultName };
    }

    /// <summary>
    /// A null reply, or one without a true ok, becomes an all-false status, so the page sees the
    /// same fields either way.
    /// </summary>
    private static object? PauseStatusJson(JsonElement? resp) =>
        resp is not { } r || !r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True
            ? new { ok = false, passwordSet = false, paused = false }
            : new
            {
                ok = true,
                passwordSet = r.TryGetProperty("passwordSet", out var ps) && ps.ValueKind == JsonValueKind.True,
                paused = r.TryGetProperty("paused", out var pz) && pz.ValueKind == JsonValueKind.True,
            };

    private static object? PauseSetJson(JsonElement? resp)
    {
        // A null reply means the guardian could not be reached, and is reported as network.
        if (resp is not { } r) return new { ok = false, reason = "network" };
        if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return new { ok = true };
        // Only the two known refusals are passed on; anything else, or no refusal at all, becomes
        // error.
        var refusal = r.TryGetProperty("refusal", out var f) ? f.GetString() : null;
        return new
        {
            ok = false,
            reason = refusal is "wrong_current" or "weak" ? refusal : "error",
        };
    }

    /// <summary>Pause/resume answer in the same {ok,reason} shape.</summary>
    private static object? PauseActJson(JsonElement? resp)
    {
        if (resp is not { } r) return new { ok = false, reason = "network" };
        if (r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return new { ok = true };
        // The same whitelist approach: wrong_password and no_password go through, and every other
        // reason becomes error.
        var reason = r.TryGetProperty("reason", out var f) ? f.GetString() : null;
        return new
        {
            ok = false,
            reason = reason is "wrong_password" or "no_password" ? reason : "error",
        };
    }

    /// <summary>The system clock, in Unix milliseconds.</summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// A value that is not a string, or that WindowThemes cannot parse, is ignored without any
    /// answer. The theme is written before ThemeChanged fires, so handlers already see the stored
    /// choice.
    /// </summary>
    private void SetTheme(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String) return;
        if (WindowThemes.Parse(value.GetString()) is not { } theme) return;
        _theme.Write(theme);
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>
    /// Missing file or any read error falls back to "ar". Otherwise the trimmed file text is
    /// returned as it is.
    /// </summary>
    private static string ReadLang()
    {
        try { return File.Exists(LangFile) ? File.ReadAllText(LangFile).Trim() : "ar"; }
        catch { return "ar"; }
    }

    /// <summary>
    /// Anything other than "en" is stored as "ar", so the file only ever holds these two values.
    /// Write failures are swallowed.
    /// </summary>
    private static void WriteLang(string lang)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LangFile)!);
            File.WriteAllText(LangFile, lang == "en" ? "en" : "ar");
        }
        catch { }
    }

    /// <summary>
    /// Expects [item, commitment?]. The item gives the section, value, match, optional daily
    /// minutes and schedule, and the optional second object gives the commitment.
    /// </summary>
    private object? AddBlock(JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() == 0)
            return new { ok = false, reason = "invalid" };
        var item = args[0];
        if (!BlockWire.TryParseSection(Str(item, "section"), out var section))
            return new { ok = false, reason = "invalid" };
        var value = Str(item, "value") ?? "";
        // The match string is handed to BlockWire.ParseMatch even when it is missing.
        var match = BlockWire.ParseMatch(Str(item, "match"));
        // Present but not a minutes number is refused.
        int? dailyMinutes = null;
        // Absent means no daily limit. Present but not a 32-bit integer (for example 2.5) refuses
        // the whole add.
        if (item.TryGetProperty("dailyMinutes", out var d))
        {
            if (d.ValueKind != JsonValueKind.Number || !d.TryGetInt32(out var daily))
                return new { ok = false, reason = "invalid" };
            dailyMinutes = daily;
        }
        // Each schedule field is optional, and ItemSchedule.Of combines whichever ones are
        // present.
        var schedule = ItemSchedule.Of(
            OptInt(item, "daysMask"), OptInt(item, "windowStartMin"), OptInt(item, "windowEndMin"));
        var input = new BlockInput(section, value, match, false, false, 0, dailyMinutes, schedule);
        CommitmentInput? start = null;
        // The commitment is read only when a second element exists and is an object.
        if (args.GetArrayLength() > 1 && args[1].ValueKind == JsonValueKind.Object)
        {
            var c = args[1];
            start = new CommitmentInput(Bool(c, "mandatory"), Bool(c, "lifetime"), Int(c, "days"));
        }
        var result = _blocks.Add(input, start);
        // A failure is mapped through Wire, so the page only ever sees one of the known reason
        // strings.
        return result.Ok ? new { ok = true, reason = (string?)null } : new { ok = false, reason = (string?)Wire(result.Failure!.Value) };
    }

    private object? DeleteBlock(JsonElement args)
    {
        // The section and the value are required; fewer than two arguments gives ok false with no
        // reason.
        if (args.ValueKind != JsonValueKind.Array || args.GetArrayLength() < 2) return new { ok = false };
        if (!BlockWire.TryParseSection(args[0].GetString(), out var section))
            return new { ok = false };
        // The result is the service's own yes or no, passed through.
        return new { ok = _blocks.Delete(section, args[1].GetString() ?? "") };
    }

    /// <summary>Writes the section's whole set where the user chose, one value per line.</summary>
    private object? ExportBlocks(JsonElement args)
    {
        // The section is checked before anything else, so an unknown section never opens a dialog.
        if (!BlockWire.TryParseSection(Arg(args, 0).GetString(), out var section))
            return new { ok = false, reason = "invalid" };
        var values = _blocks.Export(section);
        // A null export is reported the same way as an unknown section.
        if (values is null) return new { ok = false, reason = "invalid" };

        using var dialog = new SaveFileDialog
        {
            FileName = BlockTextFile.ExportFileName(section),
            Filter = "Text|*.txt",
            DefaultExt = "txt",
            AddExtension = true,
        };
        // A cancelled dialog, or an empty file name, is answered as cancelled.
        if (dialog.ShowDialog(_owner) != DialogResult.OK || string.IsNullOrEmpty(dialog.FileName))
            return new { ok = false, reason = "cancelled" };
        try
        {
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
            File.WriteAllText(dialog.FileName, BlockTextFile.FormatExport(values), new System.Text.UTF8Encoding(false));
            return new { ok = true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The I/O message is passed on so the page can show why the write failed.
            return new { ok = false, reason = "io", message = e.Message };
        }
    }

    /// <summary>Merges a chosen text file into the section, under one commitment for the whole
    /// file.</summary>
    private object? ImportBlocks(JsonElement args)
    {
        if (!BlockWire.TryParseSection(Arg(args, 0).GetString(), out var section))
            return new { ok = false, reason = "invalid" };

        // The commitment is checked once, before the file is chosen.
        CommitmentInput? commitmentInput = null;
        // The commitment is optional; an absent one is passed to TryToCommitment as null.
        if (Arg(args, 1) is { ValueKind: JsonValueKind.Object } c)
            commitmentInput = new CommitmentInput(Bool(c, "mandatory"), Bool(c, "lifetime"), Int(c, "days"));
        // A bad commitment is refused before the file dialog opens, so the user never picks a file
        // only to be turned away.
        if (!SelfBlocks.TryToCommitment(commitmentInput, Now(), out var commitment))
            return new { ok = false, reason = "invalid" };

        using var dialog = new OpenFileDialog { Filter = "Text|*.txt", CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(_owner) != DialogResult.OK || string.IsNullOrEmpty(dialog.FileName))
            return new { ok = false, reason = "cancelled" };
        string text;
        try { text = File.ReadAllText(dialog.FileName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new { ok = false, reason = "io", message = e.Message };
        }
        // Text that BlockTextFile cannot parse is refused as invalid, and nothing is imported.
        var values = BlockTextFile.ParseImport(text);
        if (values is null) return new { ok = false, reason = "invalid" };

        // The raw commitment input is handed to the import; the converted value served only as the
        // check above.
        var result = _blocks.Import(section, values, commitmentInput);
        return result.Ok
            ? (object)new { ok = true }
            : new { ok = false, reason = result.Failure == BlockAddFailure.Io ? "io" : "invalid" };
    }

    /// <summary>
    /// Each section becomes an array of rows, under the field names the page reads.
    /// </summary>
    private static object ToJson(BlockSet set) => new
    {
        websites = set.Sites.Select(ToJson),
        apps = set.Apps.Select(ToJson),
        folders = set.Folders.Select(ToJson),
        paths = set.Paths.Select(ToJson),
        extensions = set.Extensions.Select(ToJson),
        timeLimits = set.TimeLimits.Select(ToJson),
    };

    private static object ToJson(BlockItem i) => new
    {
        id = i.Id,
        value = i.Value,
        mandatory = i.Mandatory,
        lifetime = i.Lifetime,
        until = i.Until,
        createdAt = i.CreatedAt,
        match = BlockWire.Wire(i.Match),
        dailyMinutes = i.DailyMinutes,
        daysMask = i.Schedule?.DaysMask,
        windowStartMin = i.Schedule?.WindowStartMin,
        windowEndMin = i.Schedule?.WindowEndMin,
    };

    /// <summary>
    /// An empty string when no license is stored or it has no session token. Several callers treat
    /// empty as not signed in.
    /// </summary>
    private string Token() => _license.LoadLicense()?.SessionToken ?? "";

    /// <summary>
    /// The optional current password, the second argument; anything other than a string becomes
    /// null.
    /// </summary>
    private static string? CurrentArg(JsonElement args) =>
        Arg(args, 1).ValueKind==JsonValueKind.String? Arg(args, 1).GetString():null;

    private static object? PasswordJson(PasswordResult r) =>
        r.Ok ? new { ok = true } : new { ok = false, reason = r.Reason };

    /// <summary>
    /// The server is asked first. A server refusal keeps the local license and returns the server's
    /// reason.
    /// </summary>
    private async Task<object?> SignOut()
    {
        var token = Token();
        // Nothing signed in is nothing to sign out of.
        if (string.IsNullOrEmpty(token)) return new { ok = true };
        var outcome = await _api.SignOutAsync(token);
        if (!outcome.Ok) return new { ok = false, reason = outcome.Reason };
        // Only a failure to write the sign-out down keeps the session.
        var cleared = _license.ClearLicense();
        // The recheck is not awaited; StateChanged pushes the new root state when it completes.
        _ = _entitlement.RecheckAsync();
        return cleared ? new { ok = true } : new { ok = false, reason = "local" };
    }

    /// <summary>Clears the local license without asking the server.</summary>
    private object? Forget()
    {
        // The same local steps as SignOut, without the server call.
        var cleared = _license.ClearLicense();
        _ = _entitlement.RecheckAsync();
        return cleared ? new { ok = true } : new { ok = false, reason = "local" };
    }

    private static object? PickJson(AvatarService.Pick p) =>
        p.Ok ? new { ok = true, dataUrl = p.DataUrl, width = p.Width, height = p.Height }
             : (object)new { ok = false, reason = p.Failure };

    private static object? ApplyJson(AvatarService.Apply a) =>
        a.Ok ? new { ok = true, dataUrl = a.DataUrl } : (object)new { ok = false, reason = a.Failure };

    /// <summary>
    /// A crop that cannot be read is reported as io, the same reason the avatar service's own
    /// failures use.
    /// </summary>
    private object? ApplySignup(JsonElement args) =>
        CropArg(Arg(args, 0)) is not { } crop ? new { ok = false, reason = "io" }
            : ApplyJson(_avatar.ApplyForSignup(crop));

    private async Task<object?> ApplyChange(JsonElement args) =>
        CropArg(Arg(args, 0)) is not { } crop ? new { ok = false, reason = "io" }
            : ApplyJson(await _avatar.ApplyForAccount(crop, Token()));

    /// <summary>
    /// All five integer fields are required. For example x 10, y 5, edge 200, ref_width 800 and
    /// ref_height 600 give AvatarCropInput(10, 5, 200, 800, 600), and any missing field gives null.
    /// </summary>
    private static AvatarCropInput? CropArg(JsonElement o)
    {
        if (o.ValueKind != JsonValueKind.Object) return null;
        return IntField(o, "x", out var x) && IntField(o, "y", out var y)
            && IntField(o, "edge", out var edge)
            && IntField(o, "ref_width", out var rw) && IntField(o, "ref_height", out var rh)
            ? new AvatarCropInput(x, y, edge, rw, rh)
            : null;
    }

    /// <summary>
    /// The value is 0 whenever the result is false. A fraction such as 1.5, or a number beyond
    /// Int32, also fails.
    /// </summary>
    private static bool IntField(JsonElement o, string name, out int value)
    {
        value = 0;
        return o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out value);
    }

    private async Task<object?> QuoteCheckout(string? plan, JsonElement couponArg)
    {
        // The checks run in order: plan whitelist, coupon syntax, then token. Each one answers
        // before any network call.
        if (plan is null || !CheckoutPlans.Contains(plan)) return new { ok = false, reason = "error" };
        var (parse, code) = CouponCode.Normalize(CouponArg(couponArg));
        // A malformed coupon is answered locally with the same code the server uses for an unknown
        // coupon.
        if (parse == CouponParse.Malformed) return new { ok = false, reason = "coupon", code = "coupon_unknown" };
        var token = Token();
        if (string.IsNullOrEmpty(token)) return new { ok = false, reason = "error" };
        var q = await _api.QuoteCheckoutAsync(token, plan, code);
        if (q.Ok && q.Quote is { } v)
            return new
            {
                ok = true,
                quote = new
                {
                    currency = v.Currency,
                    months = v.Months,
                    amountMinor = v.AmountMinor,
                    discountMinor = v.DiscountMinor,
                    finalAmountMinor = v.FinalAmountMinor,
                },
            };
        // Coupon refusals carry the server's code; every other failure carries only its reason.
        return q.Reason == "coupon" ? new { ok = false, reason = "coupon", code = q.Code } : (object)new { ok = false, reason = q.Reason };
    }

    /// <summary>
    /// The page redirects only on this answer — never on its own say-so that it clicked pay.
    /// Only the exact two plans the portal sells; anything else never leaves this process,
    /// whatever the page asked.
    /// </summary>
    private async Task<object?> StartCheckout(string? plan, JsonElement couponArg)
    {
        // The same local checks as QuoteCheckout, in the same order.
        if (plan is null || !CheckoutPlans.Contains(plan))
            return new { ok = false, reason = "error" };
        var (parse, code) = CouponCode.Normalize(CouponArg(couponArg));
        if (parse == CouponParse.Malformed)
            return new { ok = false, reason = "coupon", code = "coupon_unknown" };
        var token = Token();
        if (string.IsNullOrEmpty(token)) return new { ok = false, reason = "error" };
        var r = await _api.StartCheckoutAsync(token, plan, code);
        if (!r.Ok)
            return r.Reason == "coupon"
                ? new { ok = false, reason = "coupon", code = r.Code }
                : (object)new { ok = false, reason = r.Reason };
        // An order that is not settled yet is paid on the portal's own page.
        if (!r.Settled && !TryOpenExternal(r.CheckoutUrl)) return new { ok = false, reason = "error" };
        // The watch starts in both cases, so a settled order is picked up by the fast poll as
        // well.
        StartCheckoutWatch();
        return new { ok = true, amountMinor = r.AmountMinor };
    }

    /// <summary>Polls fast for a while after a purchase starts, so the new entitlement is
    /// picked up soon after it is granted.</summary>
    private void StartCheckoutWatch()
    {
        // For example, Now() 1,000,000 sets the deadline to 1,180,000.
        _checkoutWatchUntil = Now() + CheckoutWatchMs;
        _poll.Interval = PollFastMs;
        // Restarts polling if it was stopped, then checks at once without waiting for the first
        // tick.
        if (!_poll.Enabled) _poll.Start();
        _ = _entitlement.RunCheckAsync();
    }

    private void CancelCheckoutWatch()
    {
        // Resetting the deadline to 0 ends the watch, and the interval is recomputed from the
        // entitlement alone.
        _checkoutWatchUntil = 0;
        _poll.Interval = PollInterval();
    }

    /// <returns>
    /// The coupon argument's string when it is one, null otherwise — a non-string value must
    /// look exactly like an absent one rather than fail the whole request.
    /// </returns>
    private static string? CouponArg(JsonElement arg) =>
        arg.ValueKind==JsonValueKind.String? arg.GetString():null;

    /// <returns>Only an https address the portal supplied; never anything else.</returns>
    private static bool TryOpenExternal(string url)
    {
        try
        {
            // The scheme is matched case-insensitively. An exception from Process.Start, or a null
            // url, also gives false.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The code's own check character catches a mistyping before it becomes a network call.
    /// The network outcome is relayed as the server words it.
    /// </summary>
    private async Task<object?> RedeemKey(string? raw)
    {
        // Blank input, a code that cannot be normalized and a failed check character all give the
        // same invalid_code. None of them reaches the network.
        if (string.IsNullOrWhiteSpace(raw)) return new { ok = false, reason = "invalid_code" };
        var code = RedemptionCode.Normalize(raw);
        if (code is null || !RedemptionCode.VerifyCheckChar(code))
            return new { ok = false, reason = "invalid_code" };
        var token = Token();
        if (string.IsNullOrEmpty(token)) return new { ok = false, reason = "error" };
        var r = await _api.RedeemKeyAsync(token, code);
        if (r.Ok)
        {
            // The entitlement is rechecked without waiting, so the new expiry reaches the page
            // through StateChanged.
            _ = _entitlement.RecheckAsync();
            return new { ok = true, expiresAt = r.ExpiresAt, monthsAdded = r.MonthsAdded };
        }
        // A failure carries the server's outcome as the reason.
        return new { ok = false, reason = r.Outcome };
    }

    /// <summary>
    /// Wraps a synchronous handler in a completed task. Its exceptions are thrown while OnMessage
    /// calls it, inside that method's try.
    /// </summary>
    private static Func<JsonElement, Task<object?>> Sync(Func<JsonElement, object?> f) =>
        args => Task.FromResult(f(args));
    /// <summary>
    /// Gives a default element when args is not an array or is too short. For example, Arg(["a"],
    /// 1) is default, and calling GetString on it throws, which OnMessage turns into an error
    /// reply.
    /// </summary>
    private static JsonElement Arg(JsonElement args, int i) =>
        args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > i ? args[i] : default;
    private static string? Str(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>
    /// True only for a JSON true; the string "true" or a 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Falls back to 0 for a missing, non-numeric or out-of-range value.
    /// </summary>
    private static int Int(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>An optional integer member: absent or non-numeric reads as nothing.</summary>
    private static int? OptInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;

    /// <summary>
    /// Every BlockAddFailure maps to its wire word, and any other value falls back to invalid.
    /// </summary>
    private static string Wire(BlockAddFailure f) => f switch
    {
        BlockAddFailure.Invalid => "invalid",
        BlockAddFailure.Unsafe => "unsafe",
        BlockAddFailure.Broad => "broad",
        BlockAddFailure.Full => "full",
        BlockAddFailure.Io => "io",
        _ => "invalid",
    };

    /// <summary>The page language the user chose.</summary>
    internal static string CurrentLang() => ReadLang();

    private static readonly string AppVersion = AppInfo.Version;
    private static readonly string LangFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvmenoDesktop", "lang.txt");
    /// <summary>
    /// Only these two plan names can reach the checkout or quote calls.
    /// </summary>
    private static readonly HashSet<string> CheckoutPlans = new(StringComparer.Ordinal) { "monthly", "yearly" };

    private async Task<object?> SetNetwork(JsonElement a)
    {
        // A non-string first argument is checked as an empty prefix.
        var prefix = Arg(a, 0).ValueKind == JsonValueKind.String ? (Arg(a, 0).GetString() ?? "") : "";
        // The prefix must be 2 to 32 lowercase letters, digits or underscores. For example,
        // "my_net1" passes, while "A1" and "x" fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(prefix, "^[a-z0-9_]{2,32}$")) return new { ok = false, reason = "error" };
        // The second argument is passed on to the server unchecked.
        var (data, failure) = await _api.SetNetworkAsync(Token(), prefix, Arg(a, 1));
        return data is JsonElement d ? new { ok = true, network = d } : (object)new { ok = false, reason = failure };
    }

    /// <summary>
    /// These channels only read and write files; the guardian acts on the requests.
    /// </summary>
    private Dictionary<string, Func<JsonElement, Task<object?>>> LockHandlers() => new()
    {
        ["plock:get"] = Sync(_ => ProgramLockView()),
        ["plock:set"] = Sync(SetProgramLock),
        ["keywords:get"] = Sync(_ => KeywordView()),
        ["keywords:add"] = Sync(AddKeywordRule),
        ["keywords:delete"] = Sync(DeleteKeywordRule),
    };

    /// <summary>The file this shell writes a program-lock request into for the guardian to pick up.</summary>
    private string ProgramLockRequestPath => Path.Combine(_stateDir, "program_lock_request.json");

    /// <summary>The accepted state, read from the guardian-written file. Absent until the
    /// guardian has accepted one.</summary>
    private static ProgramLock.State? AcceptedProgramLock()
    {
        // A missing or unreadable file means nothing has been accepted, and the view then falls
        // back to Off.
        var accepted = ReadFile(Path.Combine(InstallPaths.Directory, "program-lock.json"));
        return accepted is null ? null : ProgramLock.ParseState(accepted);
    }

    /// <summary>
    /// Reads the state the guardian accepted, never the request: asking to go longer is not
    /// going longer, and the request shown here must not authorize the change.
    /// </summary>
    private object ProgramLockView()
    {
        var accepted = AcceptedProgramLock() ?? ProgramLock.State.Off;

        // A request waiting to be accepted is announced, whether it switches the lock on or off.
        var requestText = ReadFile(ProgramLockRequestPath);
        // A request that cannot be parsed is read as no request at all.
        var request = requestText is not null ? ProgramLock.ParseRequest(requestText) : null;
        var nowMs = TrustedClock.Now().ToUnixTimeMilliseconds();
        // For example, accepted on for 24 hours with a request for on at 48 hours is waiting. An
        // off request while already off is not.
        var waiting = request is not null && (request.On != accepted.On
            || (request.On && request.WaitHours != accepted.WaitHours));
        return new {
            on = accepted.On,
            waitHours = accepted.WaitHours,
            onSinceMs = accepted.OnSinceMs,
            untilMs = accepted.UntilMs == long.MaxValue ? (long?)null : accepted.UntilMs,
            forever = accepted.UntilMs == long.MaxValue,
            promised = accepted.Promised(nowMs),
            waiting,
        };
    }

    private object? SetProgramLock(JsonElement a)
    {
        var obj = Arg(a, 0);
        // A missing waitHours becomes -1 and a missing days becomes 0. IsValidWait is what decides
        // whether the wait is allowed.
        var hours = obj.TryGetProperty("waitHours", out var h) && h.TryGetInt32(out var wh) ? wh : -1;
        var days = obj.TryGetProperty("days", out var d) && d.TryGetInt32(out var nd) ? nd : 0;
        var on = Bool(obj, "on");
        // Mandatory only counts when the lock is on, and lifetime only counts when it is
        // mandatory.
        var mandatory = on && Bool(obj, "mandatory");
        var lifetime = mandatory && Bool(obj, "lifetime");

        if (!ProgramLock.IsValidWait(hours)) return new { ok = false, reason = "invalid" };
        // A mandatory lock without lifetime needs between 1 and 999,999 days.
        if (mandatory && !lifetime && (days < 1 || days > 999_999)) return new { ok = false, reason = "invalid" };

        var accepted = AcceptedProgramLock() ?? ProgramLock.State.Off;
        var nowMs = TrustedClock.Now().ToUnixTimeMilliseconds();

        // While the promise holds, off is refused and the wait may not be made shorter.
        if (accepted.Promised(nowMs) && (!on || ProgramLock.IsShorter(hours, accepted.WaitHours))) {
            return new { ok = false, reason = "promised" };
        }

        // Only a mandatory request is stamped with the current time; the others carry 0.
        var request = new ProgramLock.Request(
            on,
            hours,
            mandatory,
            lifetime,
            days,
            mandatory ? Now() : 0);

        // The request file is overwritten directly, and any earlier pending request is replaced.
        return !WriteFile(ProgramLockRequestPath, ProgramLock.WriteRequest(request))
            ? new { ok = false, reason = (string?)"io" }
            : new { ok = true, reason = (string?)null };
    }

    /// <summary>The file this shell writes its pending keyword-rule request into.</summary>
    private string KeywordRequestPath => Path.Combine(_stateDir, "keyword_rules_request.json");

    /// <summary>
    /// The accepted ruleset as this device currently enforces it — never what this shell
    /// wrote. A file this build cannot read decodes to empty here, not to an error.
    /// </summary>
    private static IReadOnlyList<KeywordRule> AcceptedKeywordRules()
    {
        var accepted = ReadFile(Path.Combine(InstallPaths.Directory, "keyword-rules.json"));
        // A missing file, or one that cannot be parsed, gives an empty list.
        return accepted is null
            ? []
            : KeywordRules.Parse(accepted) ?? [];
    }

    /// <summary>
    /// The whole set this shell is asking for: the request if there is a readable one, else the
    /// accepted file.
    /// </summary>
    private IReadOnlyList<KeywordRule> RequestedKeywordRules()
    {
        var requested = ReadFile(KeywordRequestPath);
        // A missing or unparseable request falls back to the accepted set. A new request therefore
        // starts from what is already enforced.
        return requested is not null ? KeywordRules.Parse(requested) ?? AcceptedKeywordRules() : AcceptedKeywordRules();
    }

    /// <summary>
    /// The accepted rules as enforced, followed by requested rules not yet accepted, which are
    /// shown as waiting.
    /// </summary>
    private object KeywordView()
    {
        var now = TrustedClock.Now().ToUnixTimeMilliseconds();
        var accepted = AcceptedKeywordRules();
        var heldIds = accepted.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        // Accepted rules come first, followed by requested rules whose ids are not accepted yet.
        // For example, accepted {a} and requested {a, b} give a (enforced), then b (waiting).
        var rows = accepted.Select(r => KeywordRow(r, now, waiting: false)).ToList();
        rows.AddRange(RequestedKeywordRules()
            .Where(r => !heldIds.Contains(r.Id))
            .Select(r => KeywordRow(r, now, waiting: true)));
        return rows;
    }

    private static object KeywordRow(KeywordRule r, long now, bool waiting) => new {
        id = r.Id,
        words = r.Words,
        scope = KeywordRules.ScopeName(r.Scope),
        target = r.Target,
        readTitle = r.ReadTitle,
        readContent = r.ReadContent,
        action = KeywordRules.ActionName(r.Action),
        minutes = r.Minutes,
        locked = r.Promised(now),
        forever = r.UntilMs == long.MaxValue,
        untilMs = r.UntilMs == long.MaxValue || r.UntilMs == 0 ? (long?)null : r.UntilMs,
        waiting,
    };

    /// <summary>
    /// Builds one rule from the page's fields and appends it to the requested set, after the
    /// rule validator has accepted it.
    /// </summary>
    private object? AddKeywordRule(JsonElement args)
    {
        var a = Arg(args, 0);
        // Words are trimmed, blanks dropped and duplicates ignored regardless of case, keeping the
        // first spelling. For example, "Foo", " foo " and "bar" become Foo and bar.
        var words = new List<string>();
        if (a.TryGetProperty("words", out var ws) && ws.ValueKind == JsonValueKind.Array)
            foreach (var w in ws.EnumerateArray())
                if (w.ValueKind == JsonValueKind.String) {
                    var word = w.GetString()?.Trim();
                    if (word is {Length: > 0} && !words.Contains(word, StringComparer.OrdinalIgnoreCase)) {
                        words.Add(word);
                    }
                }

        // An unknown scope or action refuses the rule before anything else is built.
        if (!KeywordRules.TryScope(Str(a, "scope"), out var scope)
            || !KeywordRules.TryAction(Str(a, "action"), out var action)) {
            return new { ok = false, reason = "invalid" };
        }

        // A missing minutes or days value becomes 0. Minutes are kept only for actions that use
        // them.
        var minutes = a.TryGetProperty("minutes", out var m) && m.TryGetInt32(out var mm) ? mm : 0;
        var days = a.TryGetProperty("days", out var d) && d.TryGetInt32(out var dd) ? dd : 0;
        var mandatory = Bool(a, "mandatory");
        var rule = new KeywordRule(
            Guid.NewGuid().ToString("N"),
            words,
            scope,
            (Str(a, "target") ?? "").Trim(),
            Bool(a, "readTitle"),
            Bool(a, "readContent"),
            action,
            KeywordRules.HasMinutes(action) ? minutes : 0,
            mandatory,
            // Lifetime only counts for a mandatory rule.
            Bool(a, "lifetime") && mandatory,
            days,
            mandatory ? Now() : 0,
            0,
            0
        );
        // The rule must pass KeywordRules.IsValid before the size check and the write.
        if (!KeywordRules.IsValid(rule)) return new { ok = false, reason = "invalid" };

        // The cap of 200 rules is counted over the requested and accepted sets together.
        var requested = RequestedKeywordRules();
        // Ids found in both sets are counted once. For example, 150 requested and 60 accepted that
        // share 50 ids count as 160.
        var combined = requested.Select(x => x.Id).ToHashSet();
        combined.UnionWith(AcceptedKeywordRules().Select(x => x.Id));
        if (combined.Count >= KeywordRules.MaxRules) return new { ok = false, reason = "full" };
        // The request holds the whole set every write.
        var next = requested.Append(rule).ToList();
        return !WriteFile(KeywordRequestPath, KeywordRules.Write(next)) ? new { ok = false, reason = (string?)"io" } : new { ok = true, reason = (string?)null };
    }
    /// <summary>
    /// A missing or non-string id becomes an empty string, which matches no rule.
    /// </summary>
    private object? DeleteKeywordRule(JsonElement args){
        var id = args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 && args[0].ValueKind == JsonValueKind.String
            ? (args[0].GetString() ?? "") : "";

        var nowMs = TrustedClock.Now().ToUnixTimeMilliseconds();

        // A rule whose promise still holds in the accepted set cannot be removed.
        var current = AcceptedKeywordRules().FirstOrDefault(r => r.Id == id);
        // Only the accepted set is checked for a promise; a rule that is only requested can always
        // be withdrawn.
        if (current is not null && current.Promised(nowMs)) return new { ok = false, reason = "promised" };

        // A rule that is already gone counts as removed.
        var next = RequestedKeywordRules().Where(r => r.Id != id).ToList();
        return !WriteFile(KeywordRequestPath, KeywordRules.Write(next)) ? new { ok = false, reason = (string?)"io" } : new { ok = true, reason = (string?)null };
    }

    /// <summary>One file's text, or null when it is not there or cannot be read.</summary>
    private static string? ReadFile(string path)
    {
        // Only I/O and access errors are turned into null; other exceptions propagate.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <returns>
    /// <c>true</c> on success, <c>false</c> on an I/O failure. Direct write path only —
    /// no temp file, no compatibility writer.
    /// </returns>
    private static bool WriteFile(string path, string text)
    {
        try
        {
            // File.WriteAllText replaces the whole file in one call.
            File.WriteAllText(path, text);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null until AttachModes is called. Every use goes through ?., so the mode handlers work
    /// without an enforcer.
    /// </summary>
    private ModeEnforcer? _modeEnforcer;
    private ModeService? _modeService;

    private ModeService Modes
    {
        // Created on first use, over the shared state folder.
        get => _modeService ??= new(_stateDir);
    }

    public void AttachModes(ModeEnforcer enforcer)
    {
        _modeEnforcer = enforcer;
        // Each enforcer change pushes a fresh modes view to the page.
        enforcer.Changed += () => Emit("evt:modes", ModesView());
    }

    private Dictionary<string, Func<JsonElement, Task<object?>>> ModeHandlers() => new()
    {
        ["modes:get"] = Sync(_ => ModesView()),
        ["modes:save"] = Sync(SaveMode),
        ["modes:delete"] = Sync(a =>
            Answer(Modes.Delete(Arg(a, 0).GetString() ?? ""))),
        ["modes:start"] = Sync(a =>
        {
            var obj = Arg(a, 0);
            // A missing or non-integer minutes value is passed to Start as 0, and Start judges it.
            var minutes = obj.TryGetProperty("minutes", out var m) && m.TryGetInt32(out var mm) ? mm : 0;
            // A missing id is passed as an empty string.
            return Answer(Modes.Start(Str(obj, "id") ?? "", minutes, Bool(obj, "mandatory")));
        }),
        ["modes:stop"] = Sync(_ => Answer(Modes.Stop(false))),
    };

    private object? SaveMode(JsonElement a)
    {
        var obj = Arg(a, 0);
        // The wire string decides which page a mode belongs to, so an unrecognised one is
        // refused rather than guessed at.
        if (ModeFile.ParseKind(Str(obj, "kind")) is not { } kind)
            return new { ok = false, reason = "invalid" };
        var items = new List<string>();
        // Only non-empty strings from the apps array are kept; anything else in it is skipped.
        if (obj.TryGetProperty("apps", out var apps) && apps.ValueKind == JsonValueKind.Array)
            foreach (var v in apps.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String)
                    if (v.GetString() is { Length: > 0 } it) items.Add(it);

        var def = new ModeDef(
            Str(obj, "id") is { Length: > 0 } id ? id : Guid.NewGuid().ToString(),
            kind,
            Str(obj, "name") ?? "",
            Str(obj, "icon") ?? (kind == ModeKind.Sleep ? "moon" : "book"),
            items,
            IntOrNull(obj, "window_start_min"),
            IntOrNull(obj, "window_end_min"),
            false, false, null);

        // When no commitment is given, the default element makes every field read as off, with 0
        // days.
        var c = obj.TryGetProperty("commitment", out var co) ? co : default;
        var commitment = new CommitmentInput(Bool(c, "mandatory"), Bool(c, "lifetime"), IntOrNull(c, "days") ?? 0);
        return Answer(Modes.Save(def, commitment));
    }

    /// <summary>
    /// The enforcer is asked either way: a refused edit has already written the ruling down, and
    /// leaving the live set alone until it happens to notice would make the refusal a lie about
    /// what is enforced.
    /// </summary>
    private object? Answer(ModeChange change)
    {
        // The enforcer is refreshed before the answer is built, so the view returned reflects the
        // refreshed state.
        _modeEnforcer?.Refresh();
        // A non-null state is a success and returns a fresh view. Otherwise the refusal is mapped
        // to its wire word, and an unlisted one becomes invalid.
        return change.State is not null
            ? new { ok = true, state = ModesView() }
            : (object?)new { ok = false, reason = change.Refusal switch
            {
                ModeRefusal.Locked => "locked",
                ModeRefusal.Busy => "busy",
                ModeRefusal.Unknown => "unknown",
                ModeRefusal.Full => "full",
                ModeRefusal.StoreError => "io",
                _ => "invalid",
            }};
    }

    private object? ModesView()
    {
        var state = Modes.Read();
        // A single timestamp is used for both the lock flags and the session check, so the whole
        // view agrees on one instant.
        var now = Modes.NowMs;
        // What the enforcer is holding is what the machine is doing, and possibly a session
        // that began while the page was shut: reporting only the saved session would hide it.
        var active = _modeEnforcer?.Current ?? Modes.Active();
        return new
        {
            nowMs = now,
            modes = state.Modes.Select(m => new
            {
                id = m.Id,
                kind = ModeFile.KindWire(m.Kind),
                name = m.Name,
                icon = m.Icon,
                apps = m.Apps,
                windowStartMin = m.WindowStartMin,
                windowEndMin = m.WindowEndMin,
                mandatory = m.Mandatory,
                lifetime = m.Lifetime,
                lockedUntilMs = m.LockedUntilMs,
                isLocked = m.IsLocked(now),
            }),
            session = state.Session is { } s && s.IsOpen(now)
                ? new { modeId = s.ModeId, startedAtMs = s.StartedAtMs, endsAtMs = s.EndsAtMs, mandatory = s.Mandatory }
                : null,
            active = new
            {
                kind = active.Kind switch
                {
                    ActiveKind.Sleep => "sleep",
                    ActiveKind.Focus => "focus",
                    _ => "none",
                },
                modeId = active.ModeId,
                label = active.Label,
                endsAtMs = active.EndsAtMs,
                apps = active.AllowedApps,
            },
        };
    }

    /// <summary>
    /// Unlike OptInt, this checks for an object first, so a default or non-object element gives
    /// null instead of throwing.
    /// </summary>
    private static int? IntOrNull(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;
}
