using System.Text.RegularExpressions;

namespace Evmeno.Desktop.Core;

/// <summary>
/// Finds a forbidden word in window titles and text, Arabic and English.
///
/// A multilingual teacher puts a word in the common Arabic and English
/// spellings of one rule, so matching is exact apart from spelling and the
/// Arabic prefixes. Prefix folding is confined to Arabic, where it is regular.
/// </summary>
public sealed class KeywordMatcher
{
    /// <summary>Shorter than this matches almost anything, so it is not a rule.</summary>
    public const int MinLength = 2;

    private readonly List<(string Word, Regex Pattern)> _whole = [];
    private readonly List<string> _anywhere = [];

    /// <summary>
    /// Words up to this length without a space are matched whole: "sex" must not
    /// match inside "Essex" or "sexton". Longer words and phrases match anywhere.
    /// </summary>
    private const int WholeWordMax = 5;

    /// <summary>Arabic attaches these as prefixes: ولعب, بالولد, لعب, و…, ب…</summary>
    private const string ArabicPrefixes = "(?:وال|بال|ال|لل|و|ب)?";

    public KeywordMatcher(IEnumerable<string> words)
    {
        // Words are normalised before trimming and the length check, so diacritics do not count
        // toward MinLength. Distinct runs on the folded form, so spelling variants share one
        // entry.
        foreach (var word in words.Select(Normalise).Select(w => w.Trim()).Where(w => w.Length >= MinLength).Distinct())
        {
            // Example: "sex" (3 letters, no space) matches whole, while "gambling" matches
            // anywhere.
            if (word.Length <= WholeWordMax && !word.Contains(' '))
            {
                // Only the first character decides. The prefixes are optional, so "لعب" matches
                // alone, as "ولعب", or as "باللعب".
                var prefixed = IsArabic(word[0]) ? ArabicPrefixes : "";
                // \p{L} rather than \w: only letters, of every script, count as
                // part of a word.
                _whole.Add((word, new Regex(
                    @"(?<!\p{L})" + prefixed + Regex.Escape(word) + @"(?!\p{L})",
                    RegexOptions.CultureInvariant)));
            }
            else
            {
                _anywhere.Add(word);
            }
        }
    }

    public bool IsEmpty => _whole.Count == 0 && _anywhere.Count == 0;

    /// <summary>The rule's word that caught it, in its normalised form.</summary>
    public string? Find(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Text is folded the same way as the words, so both sides compare in one form.
        var hay = Normalise(text);

        // Anywhere-words are tried first. The first hit in list order is the one reported.
        foreach (var word in _anywhere)
            if (hay.Contains(word, StringComparison.Ordinal))
                return word;

        foreach (var (word, pattern) in _whole)
            if (pattern.IsMatch(hay))
                return word;

        return null;
    }

    private static readonly Regex Diacritics = new(
        "[\u064B-\u0652\u0670\u0640]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Case, diacritics, tatweel and letter forms. Hamza variants fold to bare
    /// alef, alef maqsura to yaa and taa marbuta to haa.
    /// </summary>
    public static string Normalise(string text)
    {
        // Culture-invariant on the lowering too: ToLower() takes the host
        // culture, and under tr-TR 'I' lowers to dotless 'ı', so the same
        // catalogue string would not match itself on a Turkish PC.
        return Diacritics.Replace(text.ToLowerInvariant(), "")
            .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا')
            .Replace('ى', 'ي').Replace('ة', 'ه');
    }

    /// <summary>
    /// Only the basic Arabic block, U+0600 to U+06FF.
    /// </summary>
    private static bool IsArabic(char c) => c is >= '\u0600' and <= '\u06FF';
}
