namespace Evmeno.Desktop.Core;

/// Recognises the app's own executables and install folders, so that keyword
/// blocking never targets them. Matching is by normalized path, never by pid.
public sealed class KeywordSelf
{
    private readonly HashSet<string> _exes;
    private readonly List<string> _dirs;

    public KeywordSelf(IEnumerable<string> ownExes, IEnumerable<string> ownDirs)
    {
        // The set compares ordinally, so any case folding must come from NormalizePath.
        _exes = ownExes.Where(Usable).Select(TimeLimitTarget.NormalizePath)
            .ToHashSet(StringComparer.Ordinal);
        // Each folder ends in exactly one backslash, so C:\App matches C:\App\x.exe but not
        // C:\Apple\x.exe.
        _dirs = ownDirs.Where(Usable).Select(d => TimeLimitTarget.NormalizePath(d).TrimEnd('\\') + '\\')
            .ToList();
    }

    public bool IsOwn(string exePath)
    {
        // A blank path is never own.
        if (!Usable(exePath))
        {
            return false;
        }
        string p = TimeLimitTarget.NormalizePath(exePath);
        return _exes.Contains(p) || _dirs.Any(d => p.StartsWith(d, StringComparison.Ordinal));
    }

    private static bool Usable(string? path) => !string.IsNullOrWhiteSpace(path);
}
