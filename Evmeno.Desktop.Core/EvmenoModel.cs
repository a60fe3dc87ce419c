/*
 * Declares the shared enumerations: mode kinds, the reasons a block add or a mode change is
 * refused, block list sections, how an app rule matches, what a keyword rule does and how far it
 * reaches, and whether a commitment read succeeded.
 */
namespace Evmeno.Desktop.Core;

public enum ModeKind
{
    Sleep,
    Study,
    Custom
}

public enum BlockAddFailure
{
    Invalid,
    Unsafe,
    Broad,
    Full,
    Io
}

public enum BlockSection
{
    Sites,
    Apps,
    Folders,
    Paths,
    Extensions,
    TimeLimits
}

public enum AppMatch
{
    Process,
    Keyword,
    WindowTitle
}

public enum KeywordAction
{
    CloseWindow,
    CloseApp,
    BlockApp,
    BlockScreen,
    LockPc
}

/// <summary>
/// How far one Keyword rule reaches.
/// </summary>
public enum KeywordScope
{
    Pc,
    Screen,
    App,
    Window
}

public enum ModeRefusal
{
    Invalid,
    Locked,
    Busy,
    Unknown,
    Full,
    StoreError
}

public enum ActiveKind
{
    None,
    Sleep,
    Focus
}

public enum CommitmentRead
{
    Present,
    Absent,
    Unreadable
}
