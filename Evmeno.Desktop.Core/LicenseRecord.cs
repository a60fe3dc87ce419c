namespace Evmeno.Desktop.Core;

// The grant on disk. SessionToken is a bearer secret.
public sealed record LicenseRecord(string SessionToken, string Hwid, string Email);

// A verified answer from the cloud. CheckedAt is when we verified it, in ms
// since epoch.
public sealed record CachedStatus(
    string State, string ExpiresAt, string GraceEndsAt, bool Ok, long CheckedAt);

// The grant and status for display, with the HWID masked.
public sealed record LicenseStatusView(
    string State, string ExpiresAt, bool Ok, string HwidMasked, string Email);
