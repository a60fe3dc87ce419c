namespace Evmeno.Desktop.Core;

/// <summary>
/// A 24-bit color, byte per channel, sRGB. What the settings file stores for a
/// window's custom background.
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B);

/// <summary>
/// The two default window backgrounds (contract § SharedWindowSettings.theme),
/// winui-desktop's rendering of the shared design tokens
/// (docs/apis/console-design.md). No title bar to match in system mode: a
/// WinUI window has none by default, so the app simply follows the OS theme.
/// </summary>
public static class WindowThemes
{
    /// <summary>Mirrors Mac <c>WindowTheme.default</c>: dark.</summary>
    public const WindowTheme Default = WindowTheme.Dark;

    /// <summary>Contract rgb wire word for a theme.</summary>
    public static string Wire(WindowTheme theme) => theme == WindowTheme.Light ? LightWord : DarkWord;

    /// <summary>Mirrors Mac <c>StoredWindowTheme(string:)</c>: null for an unrecognized word.</summary>
    public static WindowTheme? Parse(string? text) => text?.Trim() switch
    {
        LightWord => WindowTheme.Light,
        DarkWord => WindowTheme.Dark,
        _ => null,
    };

    /// <summary>
    /// The default background color. #060B14 and #F6F4EE are this app's own
    /// choices, not a shared design-system surface, so calibrating them against
    /// the other platforms' windows visually is a noted gap
    /// (docs/apis/console-design.md).
    /// </summary>
    public static Rgb Background(WindowTheme theme) => theme switch
    {
        WindowTheme.Light => LightBackground,
        // WindowTheme.Dark and any future case: dark is the default.
        _ => DarkBackground,
    };

    /// <summary>
    /// These are the hex colors from the summary written per channel: 0x06 = 6, 0x0B = 11, 0x14 =
    /// 20; 0xF6 = 246, 0xF4 = 244, 0xEE = 238.
    /// </summary>
    public static readonly Rgb DarkBackground = new(6, 11, 20);
    public static readonly Rgb LightBackground = new(246, 244, 238);

    /// <summary>
    /// Parse trims the input but matches these words exactly, so " dark " parses and "Dark" gives
    /// null.
    /// </summary>
    private const string LightWord = "light";
    private const string DarkWord = "dark";
}
