using System.Text.RegularExpressions;

namespace Evmeno.Desktop.Core;

/// <summary>A coupon as the user typed it, checked for shape before it reaches the server.</summary>
public static class CouponCode
{
    private static readonly Regex Shape = new("^[A-Z0-9-]{3,32}$", RegexOptions.CultureInvariant);

    /// <summary>Blank is Absent; otherwise the trimmed, upper-cased code, or Malformed.</summary>
    public static (CouponParse Parse, string? Code) Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (CouponParse.Absent, null);
        string code = raw.Trim().ToUpperInvariant();
        return Shape.IsMatch(code) ? (CouponParse.Valid, code) : (CouponParse.Malformed, null);
    }
}
