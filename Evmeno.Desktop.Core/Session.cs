namespace Evmeno.Desktop.Core;

/// <summary>Outcome of an activation attempt.</summary>
public sealed record ActivationResult(
    bool Ok,
    string? SessionToken,
    bool Subscribed,
    string? ExpiresAt,
    bool Supervised,
    ActivationReason? Reason)
{
    /// <summary>
    /// Success always leaves Reason null, so a non-null Reason means the attempt was refused.
    /// </summary>
    public static ActivationResult Success(string token, bool subscribed, string expiresAt, bool supervised)
        => new(true, token, subscribed, expiresAt, supervised, null);

    /// <summary>
    /// A failed activation clears the token and expiry and reports false for Subscribed and
    /// Supervised. Callers should check Ok and Reason before reading those fields.
    /// </summary>
    public static ActivationResult Fail(ActivationReason reason)
        => new(false, null, false, null, false, reason);
}

/// <summary>Outcome of a re-verification at launch.</summary>
public sealed record VerifyResult(
    bool Ok,
    string State,
    string? ExpiresAt,
    string? GraceEndsAt,
    bool NetworkFailed,
    bool HwidMismatch);

/// <summary>The account view: profile, credential flags and subscription state.</summary>
public sealed record AccountView(
    string? Name,
    string? Email,
    string? Phone,
    string? AvatarUrl,
    bool HasPassword,
    bool HasRemovalPassword,
    string? Plan,
    string? ExpiresAt,
    bool Lifetime,
    string State);

/// <summary>Outcome of a credential action (change/clear password or removal code).</summary>
public sealed record PasswordResult(bool Ok, string? Reason)
{
    public static PasswordResult Pass() => new(true, null);
    public static PasswordResult Refuse(string reason) => new(false, reason);
}

/// <summary>Outcome of redeeming a gift code.</summary>
public sealed record RedeemResult(bool Ok, string? ExpiresAt, int MonthsAdded, string? Outcome)
{
    public static RedeemResult Pass(string expiresAt, int months) => new(true, expiresAt, months, null);
    /// <summary>
    /// A refusal reports zero months added and no expiry. Only Outcome explains why.
    /// </summary>
    public static RedeemResult Refuse(string outcome) => new(false, null, 0, outcome);
}

/// <summary>Outcome of signing out. A refusal carries its reason.</summary>
public sealed record SignOutResult(bool Ok, string? Reason)
{
    public static SignOutResult Pass() => new(true, null);
    /// <summary>
    /// Ok is false exactly when a reason is given.
    /// </summary>
    public static SignOutResult Refuse(string reason) => new(false, reason);
}
