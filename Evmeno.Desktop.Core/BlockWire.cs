namespace Evmeno.Desktop.Core;

/// <summary>The wire words of the block sections and match modes.</summary>
public static class BlockWire
{
    /// <summary>Every section, in the canonical order.</summary>
    public static readonly IReadOnlyList<BlockSection> Sections =
    [
        BlockSection.Sites, BlockSection.Apps, BlockSection.Folders,
        BlockSection.Paths, BlockSection.Extensions, BlockSection.TimeLimits,
    ];

    public static string Wire(BlockSection section) => section switch
    {
        BlockSection.Sites => "websites",
        BlockSection.Apps => "apps",
        BlockSection.Folders => "folders",
        BlockSection.Paths => "paths",
        BlockSection.Extensions => "extensions",
        _ => "timeLimits",
    };

    /// <summary>Only the exact wire words parse.</summary>
    public static bool TryParseSection(string? wire, out BlockSection section)
    {
        foreach (var candidate in Sections)
        {
            if (Wire(candidate) == wire)
            {
                section = candidate;
                return true;
            }
        }
        section = BlockSection.Sites;
        return false;
    }

    public static string Wire(AppMatch match) => match switch
    {
        AppMatch.Keyword => "keyword",
        AppMatch.WindowTitle => "window_title",
        _ => "process",
    };

    /// <summary>Anything but keyword or window_title, a missing value included, is Process.</summary>
    public static AppMatch ParseMatch(string? wire) => wire switch
    {
        "keyword" => AppMatch.Keyword,
        "window_title" => AppMatch.WindowTitle,
        _ => AppMatch.Process,
    };
}
