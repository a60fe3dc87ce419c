using System.Text.RegularExpressions;

namespace Evmeno.Desktop.Core;

/// <summary>
/// The offline redemption code.
///
/// A code is twelve characters from the alphabet
/// "0123456789ABCDEFGHJKMNPQRSTVWXYZ" -- 32 symbols, no I L O U: eleven
/// payload characters followed by one check character.
/// </summary>
public static class RedemptionCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Length = 12;
    private const int PayloadLength = 11;

    // Each position has an odd weight, which is invertible mod 32, so one
    // wrong character always changes the sum.
    public static char CheckChar(string payload)
    {
        int sum = 0;
        for (int i = 0; i < payload.Length; i++)
        {
            int v = Alphabet.IndexOf(payload[i]);
            if (v < 0)
            {
                throw new ArgumentException(
                    "redemption code payload contains a character outside the alphabet",
                    nameof(payload));
            }
            // The weights are 1, 3, 5 … 21 across eleven characters. For example, payload
            // "00000000001" sums to 1×21 = 21, so Alphabet[21] = 'N'. The maximum sum is 31×121,
            // far from overflow.
            sum += v * ((2 * i) + 1);
        }
        return Alphabet[sum % Alphabet.Length];
    }

    // A string of the wrong shape is reported as not matching. Canonical
    // strings only.
    private static readonly Regex Canonical = new(@"^[0-9A-HJKMNP-TV-Z]{12}$");

    public static bool VerifyCheckChar(string code)
    {
        if (code is null || !Canonical.IsMatch(code))
        {
            return false;
        }
        // The first eleven characters are the payload and the twelfth must equal their check
        // character.
        return CheckChar(code[..PayloadLength]) == code[PayloadLength];
    }

    public static string? Normalize(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        var sb = new System.Text.StringBuilder(raw.Length);
        // Upper-casing comes first, so lower-case i, l and o are also mapped.
        string up = raw.ToUpperInvariant();
        for (int i = 0; i < up.Length; i++)
        {
            char ch = up[i];
            if (char.IsWhiteSpace(ch) || ch == '-')
            {
                continue;
            }
            // U has no mapping, so a code containing it never matches Canonical and yields null.
            sb.Append(ch switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => ch,
            });
        }
        string candidate = sb.ToString();
        // Only the shape is checked here. The check character is tested by VerifyCheckChar.
        return Canonical.IsMatch(candidate) ? candidate : null;
    }
}
