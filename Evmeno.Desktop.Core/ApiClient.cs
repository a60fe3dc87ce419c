using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Evmeno.Desktop.Core
{
    /// <summary>Thin HTTP client for the Evmeno desktop bridge (/api/v1/desktop).</summary>
    public sealed class ApiClient
    {
        private readonly HttpClient _http;
        private readonly string _base;
        private readonly int? _appVersion;

        public ApiClient(string baseUrl = null, HttpClient http = null, int? appVersion = null)
        {
            _base = (baseUrl
                ?? Environment.GetEnvironmentVariable("EVMENO_API_URL")
                ?? "https://licensing.example/sys/api/v1").TrimEnd('/');
            _http = http ?? new HttpClient();
            // Zero or negative versions count as absent, so VerifyBody then sends only the hwid.
            _appVersion = (appVersion.HasValue && appVersion.Value > 0) ? appVersion : null;
        }

        /// <summary>
        /// app_version is added only when a positive version was configured.
        /// </summary>
        private object VerifyBody(string hwid) =>
            _appVersion is int v ? (object)new { hwid, app_version = v } : new { hwid };

        public async Task<ActivationResult> ActivateAsync(string email, string hwid, string machineName, string fullName, string phone)
        {
            var body = new Dictionary<string, object>
            {
                ["email"] = email,
                ["hwid"] = hwid,
                ["machine_name"] = machineName,
            };
            // Blank optional fields are left out of the body rather than sent empty.
            if (!string.IsNullOrWhiteSpace(fullName)) body["full_name"] = fullName;
            if (!string.IsNullOrWhiteSpace(phone)) body["phone"] = phone;
            var (status, json, fail) = await PostAsync("/desktop/activate", body);
            if (fail) return ActivationResult.Fail(ActivationReason.Network);
            return FromActivation(status, json);
        }

        public async Task<ActivationResult> LoginAsync(string email, string password, string hwid)
        {
            var (status, json, fail) = await PostAsync("/desktop/login", new { email, password, hwid });
            if (fail) return ActivationResult.Fail(ActivationReason.Network);
            // Login maps any 403 to Revoked whatever its error value, while the shared mapping
            // does so only for subscription_revoked. 401 is handled here because FromActivation
            // would report it as Error.
            if (status == 403) return ActivationResult.Fail(ActivationReason.Revoked);
            if (status == 401) return ActivationResult.Fail(ActivationReason.BadCredentials);
            return FromActivation(status, json);
        }

        public async Task<SessionGate> ResolveSessionAsync(string hwid)
        {
            var (status, json, fail) = await PostAsync("/desktop/session/resolve", new { hwid });
            // Any failure, non-200 answer or unknown status value falls back to Signup.
            if (fail || status != 200 || json is not JsonElement o) return SessionGate.Signup;
            switch (Str(o, "status"))
            {
                case "login": return SessionGate.Login;
                case "recover": return SessionGate.Recover;
                default: return SessionGate.Signup;
            }
        }

        /// <summary>Persistent activation re-check. Bounded and fail-safe: a network failure
        /// returns the blank verdict flagged NetworkFailed, never a revocation.</summary>
        public async Task<VerifyResult> VerifyAsync(string token, string hwid)
        {
            // With no token no request is made, and the blank verdict carries NetworkFailed false.
            if (string.IsNullOrEmpty(token)) return Blank();
            var (status, json, fail) = await PostAsync("/desktop/verify", VerifyBody(hwid), token);
            // A transport failure keeps state null and only raises NetworkFailed, so a caller can
            // tell an unreachable server from a revocation.
            if (fail) return Blank() with { NetworkFailed = true };
            if (status == 200 && json is JsonElement o)
            {
                var state = ToLicenseState(Str(o, "state"));
                // ok needs both the ok flag and a raw state of active. hwidMismatch reads the raw
                // state because ToLicenseState folds hwid_mismatch into revoked.
                return new VerifyResult(
                    Ok: Bool(o, "ok") && Str(o, "state") == "active",
                    State: state,
                    ExpiresAt: Str(o, "expires_at"),
                    GraceEndsAt: Str(o, "grace_ends_at"),
                    NetworkFailed: false,
                    HwidMismatch: Str(o, "state") == "hwid_mismatch");
            }
            // Reached on every non-200 and on a 200 whose body is not JSON. Only 401 reads as
            // revoked; everything else reads as inactive.
            return new VerifyResult(
                Ok: false,
                State: status == 401 ? "revoked" : "inactive",
                ExpiresAt: null, GraceEndsAt: null, NetworkFailed: false, HwidMismatch: false);
        }

        /// <summary>Bearer read of GET /desktop/account — the customer's own account
        /// identity ({plan,name,email,phone,has_password}). Returns null on any failure (logged-out,
        /// blocked, wrong-device/revoked, network) so the caller folds it into the "not signed
        /// in" path — never a half-parsed view.</summary>
        public async Task<AccountView> GetAccountAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var (status, json, fail) = await GetAsync("/desktop/account", token);
            if (fail || status != 200 || !(json is JsonElement o)) return null;
            var plan = Str(o, "plan");
            // Only the three paid plans survive. Any other value, or none, becomes a null plan.
            var subscribed = plan == "monthly" || plan == "yearly" || plan == "lifetime";
            // Anything that doesn't have the exact server avatar shape is treated as no photo
            // (never a foreign URL).
            var photo = IsServerAvatar(Str(o, "avatar_url")) ? Str(o, "avatar_url") : null;
            // For state, anything but active, including a missing value, reads as expired.
            return new AccountView(
                Name: Str(o, "name"),
                Email: Str(o, "email"),
                Phone: Str(o, "phone"),
                AvatarUrl: photo,
                HasPassword: Bool(o, "has_password"),
                HasRemovalPassword: Bool(o, "has_removal_password"),
                Plan: subscribed ? plan : null,
                ExpiresAt: Str(o, "expires_at"),
                Lifetime: Bool(o, "lifetime"),
                State: Str(o, "state") == "active" ? "active" : "expired");
        }

        /// <summary>POST /desktop/account/password — first-time (no current) or changed
        /// (current required) password for the signed-in account. Never logs the passwords.
        /// 401 is a wrong current password; 422 and 400 are the "too weak" answers here.</summary>
        public async Task<PasswordResult> SetAccountPasswordAsync(string token, string next, string current)
        {
            if (string.IsNullOrEmpty(token)) return PasswordResult.Refuse("error");
            // Only a null current leaves the field out. An empty string is still sent as current
            // and takes the change path.
            object body = current != null
                ? new { current, password = next }
                : new { password = next };
            var (status, json, fail) = await PostAsync("/desktop/account/password", body, token);
            if (fail) return PasswordResult.Refuse("network");
            // A 200 without ok true is not a success and ends as error.
            if (status == 200 && json is JsonElement o && Bool(o, "ok")) return PasswordResult.Pass();
            if (status == 401) return PasswordResult.Refuse("wrong_current");
            if (status == 400 || status == 422) return PasswordResult.Refuse("weak");
            return PasswordResult.Refuse("error");
        }

        /// <summary>POST /desktop/uninstall/set-password — the separate remote-removal
        /// secret (kept distinct from the login password). current null = first time,
        /// otherwise rotation. Same Pass/Refuse vocabulary as the account password call:
        /// 400/422 = too weak/too short, {refusal} = the current removal secret didn't match.</summary>
        public async Task<PasswordResult> SetRemovalPasswordAsync(string token, string next, string current)
        {
            if (string.IsNullOrEmpty(token)) return PasswordResult.Refuse("error");
            object body = current != null
                ? new { password = next, current }
                : new { password = next };
            var (status, json, fail) = await PostAsync("/desktop/uninstall/set-password", body, token);
            if (fail) return PasswordResult.Refuse("network");
            // ok is checked first, so a 200 carrying both ok true and a refusal is a Pass. The
            // refusal only has to be a string; its text is never read.
            if (status == 200 && json is JsonElement o && Bool(o, "ok")) return PasswordResult.Pass();
            if (status == 200 && json is JsonElement o2 && o2.TryGetProperty("refusal", out var rf)
                && rf.ValueKind == JsonValueKind.String) return PasswordResult.Refuse("wrong_current");
            if (status == 400 || status == 422) return PasswordResult.Refuse("weak");
            return PasswordResult.Refuse("error");
        }

        /// <summary>Verify the signed-in customer's removal secret over the network.
        /// Network failure = false (no offline bypass).</summary>
        public async Task<bool> VerifyUninstallPasswordAsync(string token, string password)
        {
            // Empty input is refused without a request, and every non-200 answer is false.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(password)) return false;
            var (status, json, fail) = await PostAsync(
                "/desktop/uninstall/verify-password", new { password, kind = "uninstall" }, token);
            return !fail && status == 200 && json is JsonElement o && Bool(o, "ok");
        }

        /// <summary>POST /desktop/redeem. 429 maps to too_many; every other
        /// non-200 transport answer to error.</summary>
        public async Task<RedeemResult> RedeemKeyAsync(string token, string code)
        {
            if (string.IsNullOrEmpty(token)) return RedeemResult.Refuse("error");
            var (status, json, fail) = await PostAsync(
                "/desktop/redeem", new { code }, token);
            if (fail) return RedeemResult.Refuse("network");
            if (status == 429) return RedeemResult.Refuse("too_many");
            if (status != 200 || !(json is JsonElement o)) return RedeemResult.Refuse("error");
            var outcome = Str(o, "outcome");
            if (outcome == "activated")
            {
                // A missing, non-numeric or out-of-range months_added reads as 0.
                var months = o.TryGetProperty("months_added", out var mm)
                    && mm.ValueKind == JsonValueKind.Number && mm.TryGetInt32(out var m) ? m : 0;
                return RedeemResult.Pass(Str(o, "expires_at"), months);
            }
            // A missing outcome is looked up as an empty string and so becomes error.
            return RedeemResult.Refuse(
                KnownRefusals.Contains(outcome ?? "") ? outcome : "error");
        }

        /// <summary>POST /desktop/signout - free the device seat. Only a 200 {ok} response
        /// frees locally; a 401 (device already detached) is also a clean Pass.</summary>
        public async Task<SignOutResult> SignOutAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return SignOutResult.Refuse("error");
            var (status, json, fail) = await PostAsync("/desktop/signout", new { }, token);
            if (fail) return SignOutResult.Refuse("network");
            if (status == 200 && json is JsonElement o && Bool(o, "ok")) return SignOutResult.Pass();
            // 401 means the device is already detached, so it passes like a 200 ok.
            if (status == 401) return SignOutResult.Pass();
            return SignOutResult.Refuse("error");
        }

        /// <summary>GET /desktop/trial — {available} for a signed-in account.
        /// Fail-closed: any failure reads as not-available (offer hidden).</summary>
        public async Task<bool> TrialOfferAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            var (status, json, fail) = await GetAsync("/desktop/trial", token);
            // Only a JSON true counts. The string "true" or the number 1 reads as not available.
            return !fail && status == 200 && json is JsonElement o
                && o.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True;
        }

        /// <summary>POST /desktop/trial — grant the trial; true only on a 200.</summary>
        public async Task<bool> StartTrialAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            var (status, _, fail) = await PostAsync("/desktop/trial", new { }, token);
            // The answer body is not read; any 200 counts as granted.
            return !fail && status == 200;
        }

        /// <summary>POST /desktop/checkout/quote — price a plan, optionally with a coupon.
        /// 403 = not_allowed; a 409 coupon_* error surfaces as ("coupon", code).</summary>
        public async Task<CheckoutQuoteResult> QuoteCheckoutAsync(string token, string plan, string coupon)
        {
            if (string.IsNullOrEmpty(token)) return CheckoutQuoteResult.Refuse("error", null);
            // A null coupon leaves the field out, while an empty string is still sent.
            object body = coupon != null
                ? new { plan, coupon }
                : new { plan };
            var (status, json, fail) = await PostAsync("/desktop/checkout/quote", body, token);
            if (fail) return CheckoutQuoteResult.Refuse("network", null);
            if (status == 200 && json is JsonElement o)
            {
                var finalAmount = NumOrNull(o, "final_amount_minor");
                var amount = NumOrNull(o, "amount_minor");
                // Both amounts are required. Missing months read as 0, a missing discount stays
                // null, and a missing currency becomes an empty string.
                if (!finalAmount.HasValue || !amount.HasValue) return CheckoutQuoteResult.Refuse("error", null);
                return CheckoutQuoteResult.Priced(new CheckoutQuoteView(
                    Str(o, "currency") ?? "",
                    (int)NumOrNull(o, "months").GetValueOrDefault(),
                    amount.Value,
                    NumOrNull(o, "discount_minor"),
                    finalAmount.Value));
            }
            if (status == 403) return CheckoutQuoteResult.Refuse("not_allowed", null);
            // A 409 whose detail is not a coupon_ value falls through to error.
            if (status == 409 && json is JsonElement e)
            {
                var couponError = CouponErrorFrom(e);
                if (couponError != null) return CheckoutQuoteResult.Refuse("coupon", couponError);
            }
            return CheckoutQuoteResult.Refuse("error", null);
        }

        /// <summary>POST /desktop/checkout — start paying for a plan. A settled order needs no
        /// checkout page; otherwise the checkout URL is returned. Same refusals as the quote.</summary>
        public async Task<CheckoutOrderResult> StartCheckoutAsync(string token, string plan, string coupon)
        {
            if (string.IsNullOrEmpty(token)) return CheckoutOrderResult.Refuse("error", null);
            object body = coupon != null
                ? new { plan, coupon }
                : new { plan };
            var (status, json, fail) = await PostAsync("/desktop/checkout", body, token);
            if (fail) return CheckoutOrderResult.Refuse("network", null);
            if (status == 200 && json is JsonElement o)
            {
                // A missing amount reads as 0. Settled is checked before the URL, so a settled
                // order needs no checkout_url.
                var amount = NumOrNull(o, "amount_minor").GetValueOrDefault();
                if (Bool(o, "settled")) return CheckoutOrderResult.SettledOrder(amount);
                var url = Str(o, "checkout_url");
                if (string.IsNullOrEmpty(url)) return CheckoutOrderResult.Refuse("error", null);
                return CheckoutOrderResult.Open(url, amount);
            }
            if (status == 403) return CheckoutOrderResult.Refuse("not_allowed", null);
            if (status == 409 && json is JsonElement e)
            {
                var couponError = CouponErrorFrom(e);
                if (couponError != null) return CheckoutOrderResult.Refuse("coupon", couponError);
            }
            return CheckoutOrderResult.Refuse("error", null);
        }

        // A coupon_* error the client doesn't know reads as coupon_generic.
        private static string CouponErrorFrom(JsonElement body)
        {
            var detail = ErrorDetail(body);
            // The prefix check is ordinal and case-sensitive. "coupon_new_rule" becomes
            // coupon_generic, while "Coupon_expired" returns null and the caller answers error.
            if (detail == null || !detail.StartsWith("coupon_", StringComparison.Ordinal)) return null;
            return KnownCouponErrors.Contains(detail) ? detail : "coupon_generic";
        }

        private static string ErrorDetail(JsonElement body)
        {
            if (body.ValueKind != JsonValueKind.Object) return null;
            // Order matters: a string error wins, then a string detail, then error.detail when
            // error is an object. {"error":{"detail":"coupon_expired"}} gives coupon_expired,
            // while {"error":"x","detail":"y"} gives x.
            var error = Str(body, "error");
            if (error != null) return error;
            var detail = Str(body, "detail");
            if (detail != null) return detail;
            if (body.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object)
                return Str(nested, "detail");
            return null;
        }

        /// <summary>
        /// Only integers that fit in a long count. 12.5 or a quoted "1200" reads as null.
        /// </summary>
        private static long? NumOrNull(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p)
                && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n)
                ? n : (long?)null;

        /// <summary>Bearer read of GET /desktop/network. Null unless a 200 with a JSON array.</summary>
        public async Task<JsonElement?> GetNetworkAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var (status, json, fail) = await GetAsync("/desktop/network", token);
            return !fail && status == 200 && json is JsonElement o && o.ValueKind == JsonValueKind.Array ? o : (JsonElement?)null;
        }

        /// <summary>PUT /desktop/network/{key} with the given body. Returns the updated row on 200;
        /// otherwise "network", "mandatory_locked" (409) or "error".</summary>
        public async Task<(JsonElement? Data, string Error)> SetNetworkAsync(string token, string key, JsonElement body)
        {
            if (string.IsNullOrEmpty(token)) return (null, "error");
            // The key is escaped so it stays a single path segment: "a/b" is sent as "a%2Fb".
            var (status, json, fail) = await SendAsync(HttpMethod.Put, "/desktop/network/" + Uri.EscapeDataString(key), body, token);
            if (fail) return (null, "network");
            if (status == 200 && json is JsonElement o && o.ValueKind == JsonValueKind.Object) return (o, null);
            // Every non-200 other than 409, and a 200 that is not an object, reads as error.
            return (null, status == 409 ? "mandatory_locked" : "error");
        }

        /// <summary>GET /desktop/account/devices — overview object.
        /// Fail-safe: any non-200 or failure → null.</summary>
        public async Task<JsonElement?> GetAccountDevicesAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var (status, json, fail) = await GetAsync("/desktop/account/devices", token);
            return !fail && status == 200 && json is JsonElement o && o.ValueKind == JsonValueKind.Object
                ? o : (JsonElement?)null;
        }

        private Task<(int Status, JsonElement? Json, bool Failed)> PostAsync(string path, object body, string token = null)
            => SendAsync(HttpMethod.Post, path, body, token);

        /// <summary>Bearer read of GET /desktop/broadcasts (notes newer than the `after`
        /// cursor). Null on any failure or a non-array answer.</summary>
        public async Task<JsonElement?> GetBroadcastsAsync(string token, string after)
        {
            // An empty cursor is refused without a request.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(after)) return null;
            var (status, json, fail) = await GetAsync(
                "/desktop/broadcasts?after=" + Uri.EscapeDataString(after), token);
            return !fail && status == 200 && json is JsonElement o
                && o.ValueKind == JsonValueKind.Array ? o : (JsonElement?)null;
        }

        /// <summary>Bearer read of GET /desktop/referral. Null on any failure.</summary>
        public async Task<JsonElement?> GetReferralAsync(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var (status, json, fail) = await GetAsync("/desktop/referral", token);
            return !fail && status == 200 && json is JsonElement o
                && o.ValueKind == JsonValueKind.Object ? o : (JsonElement?)null;
        }

        /// <summary>POST /desktop/referral (one-time typed code) —
        /// (body, null) with the new state on 200/201; (null,"unknown_code"|"own_code"|
        /// "already_referred"|"network"|"error") otherwise (400 folds to unknown_code).</summary>
        public async Task<(JsonElement? Body, string Error)> ClaimReferralAsync(string token, string code)
        {
            if (string.IsNullOrEmpty(token)) return (null, "error");
            // code must be non-null, because Trim runs before any request is made.
            var (status, json, fail) = await PostAsync("/desktop/referral", new { code = code.Trim() }, token);
            if (fail) return (null, "network");
            if ((status == 200 || status == 201) && json is JsonElement o && o.ValueKind == JsonValueKind.Object)
                return (o, null);
            // A known detail wins over the status. A 400 with any other detail still reads as
            // unknown_code.
            var detail = json is JsonElement e && e.ValueKind == JsonValueKind.Object ? ErrorDetail(e) : null;
            if (detail == "unknown_code" || detail == "own_code" || detail == "already_referred")
                return (null, detail);
            return (null, status == 400 ? "unknown_code" : "error");
        }

        /// <summary>POST /accounts/password/forgot (no auth). Returns null on a 200,
        /// otherwise "network"/"error".</summary>
        public async Task<string> ForgotPasswordAsync(string email)
        {
            // email must be non-null for the same reason. The answer body is ignored.
            var (status, _, fail) = await PostAsync(
                "/accounts/password/forgot", new { email = email.Trim() });
            if (fail) return "network";
            return status == 200 ? null : "error";
        }

        /// <summary>POST /accounts/password/reset. Returns null on success; otherwise
        /// "network", "invalid_code" (400/422) or "error".</summary>
        public async Task<string> ResetPasswordAsync(string email, string code, string newPassword)
        {
            var (status, _, fail) = await PostAsync(
                "/accounts/password/reset", new { email = email.Trim(), code = code.Trim(), password = newPassword });
            if (fail) return "network";
            if (status == 200) return null;
            return status == 400 || status == 422 ? "invalid_code" : "error";
        }

        private Task<(int Status, JsonElement? Json, bool Failed)> GetAsync(string path, string token)
            => SendAsync(HttpMethod.Get, path, null, token);

        /// <summary>One place for the desktop HTTP exchange (timeout, Bearer, bounded JSON
        /// parse). Never logs a request body, the token, or a response body.</summary>
        private async Task<(int Status, JsonElement? Json, bool Failed)> SendAsync(
            HttpMethod method, string path, object body, string token)
        {
            // One place for every JSON call below, except the avatar upload and download, which
            // build their own requests.
            using var req = new HttpRequestMessage(method, _base + path);
            req.Headers.Add("Accept", "application/json");
            // No Authorization header is sent when the token is null or empty, as with the
            // password forgot and reset calls.
            if (!string.IsNullOrEmpty(token)) req.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) req.Content = JsonContent.Create(body);
            try
            {
                // The 15-second budget covers both the send and the body read, so a server that
                // stalls mid-body also ends as a failed result.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var res = await _http.SendAsync(req, cts.Token);
                var text = await res.Content.ReadAsStringAsync(cts.Token);
                JsonElement? json = null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        // Clone is required because the root element stops being usable once the
                        // document is disposed at the end of this block.
                        json = doc.RootElement.Clone();
                    }
                    catch (JsonException) { /* non-JSON body: treated as no payload */ }
                }
                // Any HTTP status, including 4xx and 5xx, comes back with Failed false, and
                // callers branch on it themselves. A blank or non-JSON body leaves Json null while
                // the status is still reported.
                return ((int)res.StatusCode, json, false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
            {
                // Only these three exception types become the failed result (status 0, no
                // payload). Any other exception reaches the caller.
                return (0, null, true);
            }
        }

        private static ActivationResult FromActivation(int status, JsonElement? json)
        {
            // Success needs both a 200 and a parsed JSON body. A 200 with a blank or non-JSON body
            // falls through to Error.
            if (status == 200 && json is JsonElement o)
            {
                // An empty token is a bad response, never success.
                var tok = Str(o, "session_token");
                if (string.IsNullOrEmpty(tok)) return ActivationResult.Fail(ActivationReason.BadResponse);
                return ActivationResult.Success(
                    token: tok,
                    subscribed: Bool(o, "subscribed"),
                    expiresAt: Str(o, "expires_at"),
                    supervised: Bool(o, "supervised"));
            }
            var err = json is JsonElement e ? ErrorDetail(e) : null;
            // Map by the response's error value, never by the requested path.
            if (status == 403 && err == "subscription_revoked")
                return ActivationResult.Fail(ActivationReason.Revoked);
            // The specific 409 errors must be tested before the bare 409 check, which turns every
            // other conflict into Busy.
            if (status == 409 && err == "machine_registered_to_another_email")
                return ActivationResult.Fail(ActivationReason.EmailMismatch);
            if (status == 409 && err == "account_exists")
                return ActivationResult.Fail(ActivationReason.AccountExists);
            if (status == 409) return ActivationResult.Fail(ActivationReason.Busy);
            if (status == 400 || status == 422) return ActivationResult.Fail(ActivationReason.Missing);
            return ActivationResult.Fail(ActivationReason.Error);
        }

        // active/expired pass through; revoked, hwid_mismatch, unbound and unknown collapse to
        // "revoked"; anything else reads as "inactive".
        private static string ToLicenseState(string raw) => raw switch
        {
            "active" => "active",
            "expired" => "expired",
            "revoked" or "hwid_mismatch" or "unbound" or "unknown" => "revoked",
            _ => "inactive",
        };

        private static VerifyResult Blank()
            => new(Ok: false, State: null, ExpiresAt: null, GraceEndsAt: null, NetworkFailed: false, HwidMismatch: false);

        /// <summary>POST /desktop/avatar — bearer multipart upload (field `file`, PNG of the
        /// account photo). Returns the server-relative path from the answer's `url`,
        /// or null on any failure.</summary>
        public async Task<string> UploadAvatarAsync(string token, byte[] png)
        {
            // A null or empty image is refused without a request.
            if (string.IsNullOrEmpty(token) || png == null || png.Length == 0) return null;
            try
            {
                using var form = new MultipartFormDataContent();
                var part = new ByteArrayContent(png);
                part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                form.Add(part, "file", "avatar.png");
                using var req = new HttpRequestMessage(HttpMethod.Post, _base + "/desktop/avatar");
                req.Content = form;
                req.Headers.Add("Accept", "application/json");
                req.Headers.Add("Authorization", "Bearer " + token);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var res = await _http.SendAsync(req, cts.Token);
                // Any non-2xx answer returns null before the body is read.
                if (!res.IsSuccessStatusCode) return null;
                var text = await res.Content.ReadAsStringAsync(cts.Token);
                if (string.IsNullOrWhiteSpace(text)) return null;
                // A parse error is caught below together with the transport exceptions, so a
                // malformed answer also returns null.
                using var doc = JsonDocument.Parse(text);
                var url = Str(doc.RootElement, "url");
                // The returned path must pass the same shape gate that DownloadAvatarAsync
                // applies.
                return IsServerAvatar(url) ? url : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or System.IO.IOException or JsonException)
            {
                return null;
            }
        }

        /// <summary>Server-relative avatar paths are joined onto the API origin (the origin of
        /// the configured API base). Returns the image bytes (≤ 10 MB) or null — failures
        /// and off-origin results are never fetched.</summary>
        public async Task<byte[]> DownloadAvatarAsync(string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath) || !IsServerAvatar(serverPath)) return null;
            if (!Uri.TryCreate(_base, UriKind.Absolute, out var baseUri)) return null;
            var origin = baseUri.GetLeftPart(UriPartial.Authority); // scheme://host[:port]
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var res = await _http.GetAsync(origin + serverPath, cts.Token);
                if (!res.IsSuccessStatusCode) return null;
                var bytes = await res.Content.ReadAsByteArrayAsync(cts.Token);
                // An empty answer, or one above 10 * 1024 * 1024 = 10,485,760 bytes, reads as no
                // image.
                return bytes.Length > 0 && bytes.Length <= 10 * 1024 * 1024 ? bytes : null;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
            {
                return null;
            }
        }

        /// <summary>Shape gate for server avatar paths: plain filenames only under the
        /// /download/uploads/ prefix — no traversal, no foreign hosts, no query.</summary>
        private static bool IsServerAvatar(string raw)
        {
            if (raw is null) return false;
            // Names allow only letters, digits and hyphens, so no dot, slash or query can appear
            // before the extension. Extensions must be lowercase, so "ab.PNG" is rejected.
            return Regex.IsMatch(raw, @"^/download/uploads/[A-Za-z0-9-]+\.(jpg|jpeg|png|webp|gif)$",
                RegexOptions.CultureInvariant);
        }

        /// <summary>GET /desktop/version — the server-driven version/update signals.
        /// Fail-safe: a network failure or a non-200 answer returns null.</summary>
        public async Task<JsonElement?> FetchVersionAsync(string token)
        {
            // The token may be null, in which case no Authorization header is sent. A 200 with a
            // blank or non-JSON body also yields null, and any JSON kind is returned as it is.
            var (status, json, fail) = await GetAsync("/desktop/version", token);
            return fail || status != 200 ? (JsonElement?)null : json;
        }

        /// <summary>
        /// A value of another JSON kind reads as absent: 5 or true gives null, not a string.
        /// </summary>
        private static string Str(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;

        /// <summary>
        /// Only a JSON true is true. The string "true", 1, null or a missing field all read as
        /// false.
        /// </summary>
        private static bool Bool(JsonElement o, string name)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;

        // Redeem refusals the server can answer; anything else folds to "error" so a
        // future server token can never render as a raw wire string in the UI.
        private static readonly System.Collections.Generic.HashSet<string> KnownRefusals = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "invalid_code", "already_used", "already_redeemed", "code_not_ready", "wrong_product",
            "lifetime", "device_banned", "no_device", "too_many", "network", "error",
        };

        /// <summary>
        /// Matched ordinally. A coupon_ code not listed here is reported as coupon_generic.
        /// </summary>
        private static readonly HashSet<string> KnownCouponErrors = new HashSet<string>(StringComparer.Ordinal)
        {
            "coupon_unknown", "coupon_inactive", "coupon_expired", "coupon_exhausted",
            "coupon_wrong_product", "coupon_min_devices",
        };
    }
}
