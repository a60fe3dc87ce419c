namespace Evmeno.Desktop.Core;

/// <summary>
/// Site keys in one shape, so a site added one way blocks a page that arrives another.
/// </summary>
public static class SiteAddress
{
    private const string SchemeSeparator = "://";
    private const string WwwPrefix = "www.";

    /// <summary>
    /// <c>https://WWW.Youtube.com/watch?v=1</c> becomes <c>youtube.com/watch?v=1</c>.
    /// </summary>
    public static string Canonical(string raw)
    {
        var value = raw?.Trim() ?? "";

        if (value.Length is 0)
        {
            return "";
        }

        var scheme = value.IndexOf(SchemeSeparator, StringComparison.Ordinal);

        if (scheme > 0 && IsSchemeName(value.AsSpan(0, scheme)))
        {
            var name = value[..scheme];
            var web  = name.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                       name.Equals("https", StringComparison.OrdinalIgnoreCase);

            if (!web)
            {
                // Non-web schemes such as file or ftp come back trimmed but otherwise as typed,
                // including their case.
                return value;
            }

            value = value[(scheme + SchemeSeparator.Length)..];
        }

        var cut  = value.IndexOfAny(['/', '?', '#']);
        var host = cut < 0 ? value : value[..cut];
        var tail = cut < 0 ? "" : value[cut..];

        var at = host.LastIndexOf('@');

        if (at >= 0)
        {
            host = host[(at + 1)..];
        }

        // Dropping a trailing dot makes the fully qualified "youtube.com." the same key as
        // "youtube.com".
        host = StripWww(host.ToLowerInvariant().TrimEnd('.'));

        if (host.Length is 0)
        {
            return raw!.Trim();
        }

        var fragment = tail.IndexOf('#', StringComparison.Ordinal);

        if (fragment >= 0)
        {
            tail = tail[..fragment];
        }

        // A lone "/" goes so that "youtube.com/" and "youtube.com" match. A query keeps its "?".
        if (tail is "/")
        {
            tail = "";
        }

        return host + tail;
    }

    /// <summary>
    /// Two keys name the same site once they canonicalise the same way.
    /// </summary>
    public static bool Same(string a, string b)
    {
        // Only the host is lowered by Canonical, so this comparison also ignores case in the path
        // and query.
        return string.Equals(
            Canonical(a),
            Canonical(b),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string StripWww(string host)
    {
        if (!host.StartsWith(WwwPrefix, StringComparison.Ordinal))
        {
            return host;
        }

        var rest = host[WwwPrefix.Length..];

        if (!rest.Contains('.', StringComparison.Ordinal) || rest[0] is '.')
        {
            return host;
        }

        return rest;
    }

    /// <summary>
    /// The scheme part of a URI: a letter, then letters, digits, <c>+ - .</c>.
    /// Checking <c>://</c> alone lets <c>ab://x.com</c> through whole.
    /// </summary>
    private static bool IsSchemeName(ReadOnlySpan<char> s)
    {
        if (s.Length is 0 || !char.IsAsciiLetter(s[0]))
        {
            return false;
        }

        foreach (var c in s)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.'))
            {
                return false;
            }
        }

        return true;
    }
}
