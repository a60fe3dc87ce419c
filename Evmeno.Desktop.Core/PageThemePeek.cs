/*
 * Recovers the theme a page saved in its Local Storage by scanning the raw leveldb log files
 * rather than opening the database. FromProfile walks the profile's log files from highest number
 * down, reads each whole, and passes the first one containing the marker to FromLog. FromLog takes
 * the last marker, checks that the bytes before it form a put record for the storage key, and
 * decodes the short value that follows. A missing folder, oversized file, unmatched record or
 * unrecognised value all give null.
 */
using System.Text;

namespace Evmeno.Desktop.Core;

public static class PageThemePeek
{
    public const string StorageKey = "evmeno.desktop.theme";

    private const byte PutRecord = 1;
    private const byte Latin1Text = 1;
    private const byte Utf16Text = 0;
    private const byte AreaPrefix = 95;
    /// <summary>
    /// Largest length one varint byte can hold; key and value lengths are only accepted in this
    /// one-byte form.
    /// </summary>
    private const int MaxOneByteLength = 127;
    /// <summary>
    /// Logs above 8 MiB are not read at all.
    /// </summary>
    private const long MaxLogBytes = 8L * 1024 * 1024;

    /// <summary>
    /// A PutRecord byte followed by the key's 20 ASCII bytes, 21 bytes in all.
    /// </summary>
    private static readonly byte[] Marker = BuildMarker(StorageKey);

    public static WindowTheme? FromLog(ReadOnlySpan<byte> log)
    {
        // The last occurrence is the latest write in this log, and only that occurrence is
        // checked.
        var at = log.LastIndexOf(Marker);

        if (at < 0)
        {
            return null;
        }

        // This offset is both the end of the key and the start of the value's length byte.
        var valueOffset = at + Marker.Length;

        if (!IsPutOfTheKey(log, at, valueOffset))
        {
            return null;
        }

        return ReadValue(log[valueOffset..]);
    }

    public static WindowTheme? FromProfile(string userDataFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userDataFolder);

        try
        {
            var directory = Path.Combine(
                userDataFolder, "EBWebView", "Default", "Local Storage", "leveldb");

            if (!Directory.Exists(directory))
            {
                return null;
            }

            // Numeric names sort newest first; names that are not numbers get -1 and come last.
            foreach (var logFile in Directory.EnumerateFiles(directory, "*.log")
                .OrderByDescending(LogNumber))
            {
                var contents = ReadShared(logFile);

                if (contents is null)
                {
                    // An oversized file ends the search with null rather than falling back to
                    // older logs.
                    return null;
                }

                // Logs without the marker are skipped, so an older log can still supply the theme.
                if (contents.AsSpan().IndexOf(Marker) >= 0)
                {
                    return FromLog(contents);
                }
            }

            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsPutOfTheKey(ReadOnlySpan<byte> log, int marker, int keyEnd)
    {
        // The byte just before the marker must be the zero separator that precedes it inside the
        // key.
        if (marker < 1 || log[marker - 1] != Utf16Text)
        {
            return false;
        }

        // The key's length byte must fit in one byte, and two bytes are needed before the prefix
        // for the length and record tag.
        var earliest = Math.Max(2, keyEnd - MaxOneByteLength);

        for (var position = marker - 2; position >= earliest; position--)
        {
            if (log[position] != AreaPrefix)
            {
                continue;
            }

            // Example: prefix at p, a 20-byte origin, zero at p+21, marker at p+22, key ending at
            // p+43; then the byte at p-1 must be 43 and the byte at p-2 PutRecord.
            if (log[position - 1] != keyEnd - position || log[position - 2] != PutRecord)
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static WindowTheme? ReadValue(ReadOnlySpan<byte> rest)
    {
        if (rest.IsEmpty)
        {
            return null;
        }

        var length = rest[0];

        // At least two bytes are needed: the encoding flag plus one character.
        if (length < 2 || length > MaxOneByteLength || rest.Length < 1 + length)
        {
            return null;
        }

        var content = rest.Slice(1, length);
        var raw = content[1..];

        // The first content byte selects the encoding; UTF-16 needs an even byte count, so a
        // 4-character value stored that way has length 9.
        return content[0] switch
        {
            Latin1Text => Exactly(Encoding.Latin1.GetString(raw)),
            Utf16Text when raw.Length % 2 == 0 => Exactly(Encoding.Unicode.GetString(raw)),
            _ => null
        };
    }

    private static WindowTheme? Exactly(string saved)
    {
        // Exact comparison only; no trimming or case folding.
        if (saved == WindowThemes.Wire(WindowTheme.Light))
        {
            return WindowTheme.Light;
        }

        if (saved == WindowThemes.Wire(WindowTheme.Dark))
        {
            return WindowTheme.Dark;
        }

        return null;
    }

    private static long LogNumber(string file)
    {
        return long.TryParse(Path.GetFileNameWithoutExtension(file), out var number) ? number : -1;
    }

    private static byte[]? ReadShared(string file)
    {
        // Sharing read, write and delete lets the log be read while another process still has it
        // open.
        using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        if (stream.Length > MaxLogBytes)
        {
            return null;
        }

        var bytes = new byte[stream.Length];
        // If the file shrinks meanwhile this throws EndOfStreamException, an IOException that
        // FromProfile turns into null.
        stream.ReadExactly(bytes);

        return bytes;
    }

    private static byte[] BuildMarker(string key)
    {
        var ascii = Encoding.ASCII.GetBytes(key);
        var marker = new byte[1 + ascii.Length];
        var at = 0;

        marker[at++] = PutRecord;
        ascii.CopyTo(marker.AsSpan(at, ascii.Length));

        return marker;
    }
}
