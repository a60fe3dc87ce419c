namespace Evmeno.Shell;

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// <summary>
/// Self-update: detect a newer client version, download the portable EXE, verify it, then
/// swap it in place and relaunch. Best-effort — if the version check fails quietly (offline, server down,
/// no newer build) the launcher just keeps running.
///
/// Integrity chain:
///   manifest  --/api/v1/desktop/app-version-->  {version_code, url, sha256, signature}
///   signature --> Ed25519 over the lines "evmeno-desktop-version-v1", versionCode, sha256, url joined by '\n' (pinned PUBLIC key)
///   sha256    --> downloaded bytes hashed equal the manifest hash
/// A manifest that doesn't verify OR whose hash doesn't match the download is refused.
///
/// Swap scheme:
///   1. download -> current.exe.new
///   2. current  -> current.exe.old  (stashed)
///   3. current.exe.new -> current
///   4. relaunch (WebView2 user-data-dir lives outside the app folder)
/// Network, file and verification failures are caught — a failed update must not break the
/// shell startup path. On the next launch step 2's `.old` cleanup runs at startup.
/// </summary>
public static class SelfUpdate
{
    /// <summary>Version code of THIS build.</summary>
    public const int OwnVersionCode = 59;

    /// <summary>Manifest endpoint: returns the latest version code, URL, SHA-256 and signature.</summary>
    private const string ManifestUrl =
        "https://updates.example/sys/api/v1/desktop/app-version";

    /// <summary>Pinned Ed25519 public key, base64 of its X.509 SubjectPublicKeyInfo encoding.</summary>
    private const string PublicKeyBase64 = "MCowBQYDK2VwAyEAunNKZI2a19HWFuzRoMBfmQUTKyp4Hd+o3TMF6WTcyr8=";

    /// <summary>Manifest fetch timeout — short so a dead network never stalls running the app.</summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Binary download timeout — generous for a large client on a slow link.</summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The manifest wire shape.</summary>
    private sealed record Manifest(int VersionCode, string Url, string? Sha256, string? Signature);

    /// <summary>Check for a newer client and, if one exists and verifies, apply it. When a newer build was
    /// verified, downloaded and swapped into place, the new build is relaunched (unless <paramref name="relaunch"/>
    /// is false) and the process exits. Returns false if already current, no manifest, network failure,
    /// verification failure, or swap failure.</summary>
    public static async Task<bool> CheckAndApplyAsync(bool relaunch = true)
    {
        // Runs before the version check, so a stashed .old from the previous update is removed
        // even when no newer build exists. The old process has exited by now, so its image is no
        // longer locked.
        CleanupOldImage();

        var manifest = await FetchManifestAsync();
        // A missing or non-integer version_code parses as 0, which is never above OwnVersionCode,
        // so such a manifest ends the check here.
        if (manifest is null || manifest.VersionCode <= OwnVersionCode) return false;
        if (string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256)) return false;
        // Checked before any download, so nothing is fetched from a URL the pinned key has not
        // signed.
        if (!SignatureValid(manifest)) return false;          // trust anchor: pinned-key signature over version, hash and URL

        string? staged = await DownloadAndVerifyAsync(manifest);   // path to EXE-new, or null on failure
        if (staged is null) return false;

        return SwapAndRelaunch(staged, relaunch);
    }

    // ------------------------------------------------------------------
    // Manifest
    // ------------------------------------------------------------------

    /// <summary>Fetch + parse the version manifest. Null if the endpoint is unreachable or malformed.</summary>
    private static async Task<Manifest?> FetchManifestAsync()
    {
        try
        {
            // The timeout covers the whole request, body included. A new client is made and
            // disposed on each call.
            using var http = new HttpClient { Timeout = FetchTimeout };
            using HttpResponseMessage resp = await http.GetAsync(ManifestUrl);
            if (!resp.IsSuccessStatusCode) return null;
            string body = await resp.Content.ReadAsStringAsync();
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            return new Manifest(
                VersionCode: root.TryGetProperty("version_code", out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : 0,
                Url: Str(root, "url") ?? "",
                Sha256: Str(root, "sha256"),
                Signature: Str(root, "signature"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // Only these exception types become null. Any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>True iff the manifest signature verifies under the pinned Ed25519 public key.</summary>
    private static bool SignatureValid(Manifest m)
    {
        if (string.IsNullOrEmpty(m.Signature)) return false;
        Ed25519PublicKeyParameters? pub = ParseKey(PublicKeyBase64);
        if (pub is null) return false;
        // The "-" placeholder only keeps the message well-formed. CheckAndApplyAsync already
        // refuses an empty hash before calling this.
        string sha = string.IsNullOrEmpty(m.Sha256) ? "-" : m.Sha256;
        // InvariantCulture keeps the digits locale-independent. For version 60 the signed text is
        // "evmeno-desktop-version-v1\n60\n<sha256>\n<url>". The hash and URL are signed exactly
        // as sent, untrimmed.
        string message = string.Join('\n', new[] { "evmeno-desktop-version-v1", m.VersionCode.ToString(System.Globalization.CultureInfo.InvariantCulture), sha, m.Url });
        try
        {
            byte[] sigBytes = FromBase64Url(m.Signature);
            byte[] msgBytes = Encoding.UTF8.GetBytes(message);
            var verifier = new Ed25519Signer();
            // false selects verify mode.
            verifier.Init(false, pub);
            verifier.BlockUpdate(msgBytes, 0, msgBytes.Length);
            return verifier.VerifySignature(sigBytes);
        }
        catch (Exception)
        {
            // Malformed base64 in the signature also lands here and counts as invalid.
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Download + hash verify
    // ------------------------------------------------------------------

    /// <summary>Streams the update URL to &lt;exe&gt;.new next to the running EXE and verifies its SHA-256.
    /// Returns the staged path, or null if the download or hash check fails.</summary>
    private static async Task<string?> DownloadAndVerifyAsync(Manifest m)
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return null;
        // Staged next to the EXE, on the same volume, so the later File.Move is a rename.
        string dest = exe + ".new";

        try
        {
            using var http = new HttpClient { Timeout = DownloadTimeout };
            using HttpResponseMessage resp = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return null;
            using (Stream src = await resp.Content.ReadAsStreamAsync())
            using (FileStream file = File.Create(dest))
                await src.CopyToAsync(file);

            // The write stream above is closed before this re-open, so every written byte is
            // hashed.
            string hash;
            using (FileStream file = File.OpenRead(dest))
                hash = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
            // Non-null because CheckAndApplyAsync rejects an empty hash. The hex is lowercase, 64
            // characters for 32 bytes; manifest case and surrounding whitespace are ignored.
            if (!string.Equals(hash, m.Sha256!.Trim().ToLowerInvariant(), StringComparison.Ordinal))
            {
                TryDelete(dest);   // tampered or corrupted — discard
                return null;
            }
            return dest;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // Removes a partial file so a truncated download never stays next to the EXE.
            TryDelete(dest);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Swap + relaunch
    // ------------------------------------------------------------------

    /// <summary>Swap the verified new EXE into place, optionally relaunch the new build, and exit.</summary>
    private static bool SwapAndRelaunch(string staged, bool relaunch)
    {
        string? exe = Environment.ProcessPath;
        string? old = exe + ".old";

        try
        {
            // File.Move throws if the destination exists, so a leftover .old is cleared first.
            TryDelete(old);
            // On Windows a running EXE can be renamed but not overwritten, so the original is
            // moved aside rather than replaced.
            File.Move(exe, old);   // original -> .old (current release file freed)
            File.Move(staged, exe);  // verified new EXE takes the original's place
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Swap failed (locked EXE / AV on-the-fly, target vanished). Put the original back if it
            // was already moved away, then drop the unrun staged one and give up.
            try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); }
            catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException) { }
            // Deleted only after the restore attempt, so the original is back in place first.
            TryDelete(staged);
            return false;
        }

        if (!relaunch)
        {
            // No relaunch requested: exit without starting the new build.
            Environment.Exit(0);
        }

        try
        {
            // Starts the new image from the original path; the old process exits right after.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Installed but couldn't relaunch — the swap already succeeded, so the next normal
            // launch will pick up the new build.
        }

        // Exits even when the relaunch failed, since the swap is already on disk.
        Environment.Exit(0);
        return true;  // unreachable (Exit), for the compiler
    }

    // ------------------------------------------------------------------
    // Misc helpers
    // ------------------------------------------------------------------

    /// <summary>Removes the .old image a PREVIOUS successful update left behind (named *.exe.old) —
    /// best-effort only. Called at startup so each update's stash
    /// self-cleans on the next normal launch.</summary>
    private static void CleanupOldImage()
    {
        string? exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe)) TryDelete(exe + ".old");
    }

    /// <summary>Reads a string property from a JSON object, or null.</summary>
    private static string? Str(JsonElement o, string name)
        => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Decodes base64url (RFC 4648 §5); standard base64 is accepted as well.</summary>
    private static byte[] FromBase64Url(string s)
    {
        // Maps the base64url alphabet to standard base64.
        string p = s.Trim().Replace('-', '+').Replace('_', '/');
        // Restores stripped padding. A 64-byte Ed25519 signature is 86 unpadded characters; 86 % 4
        // = 2, so "==" makes 88. A remainder of 1 is left as is and fails to decode.
        switch (p.Length % 4)
        {
            case 2: p += "=="; break;
            case 3: p += "="; break;
        }
        return Convert.FromBase64String(p);
    }

    /// <summary>Parses a base64 SubjectPublicKeyInfo (X.509-wrapped) public key as Ed25519, or null if malformed.</summary>
    private static Ed25519PublicKeyParameters? ParseKey(string base64)
    {
        try
        {
            byte[] keyBytes = Convert.FromBase64String(base64);
            // Yields null for a key of any other algorithm.
            return PublicKeyFactory.CreateKey(keyBytes) as Ed25519PublicKeyParameters;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Deletes a file, swallowing file-busy / permissions errors — used for cleanup.</summary>
    private static void TryDelete(string? path)
    {
        // File.Exists is false for null, so a null path does nothing.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
