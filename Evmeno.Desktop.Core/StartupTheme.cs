/*
 * Picks the startup theme: a saved record wins; otherwise the page's stored choice is peeked and
 * copied into the record; Dark is used when neither answers.
 */
namespace Evmeno.Desktop.Core;

public static class StartupTheme
{
    public static WindowTheme Resolve(ThemeRecord record, Func<WindowTheme?> peekAtPage)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(peekAtPage);

        if (record.Read() is { } recorded)
        {
            return recorded;
        }

        WindowTheme? fromPage;

        try
        {
            fromPage = peekAtPage();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidOperationException or ArgumentException)
        {
            fromPage = null;
        }

        if (fromPage is not { } theme)
        {
            // The Dark fallback is not recorded, so a later page choice can still be picked up.
            return WindowTheme.Dark;
        }

        record.Write(theme);

        return theme;
    }
}
