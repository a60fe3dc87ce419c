/*
 * Persists the theme as one wire-format string in a text file inside a given directory. Read and
 * Write absorb I/O and permission errors, reporting them as null or false.
 */
namespace Evmeno.Desktop.Core;

public sealed class ThemeRecord
{
    public const string FileName = "theme.txt";

    private readonly string _path;

    public ThemeRecord(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _path = Path.Combine(directory, FileName);
    }

    public WindowTheme? Read()
    {
        try
        {
            // A missing file reads as null; otherwise WindowThemes.Parse decides the meaning.
            return File.Exists(_path) ? WindowThemes.Parse(File.ReadAllText(_path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool Write(WindowTheme theme)
    {
        try
        {
            // Creates the directory first so writing into a fresh folder succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, WindowThemes.Wire(theme));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
