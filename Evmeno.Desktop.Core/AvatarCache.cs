namespace Evmeno.Desktop.Core;

/// <summary>The account photo kept on this machine (<c>avatar.png</c>) and the server address it
/// came from (<c>avatar-url.txt</c>).</summary>
public sealed class AvatarCache(string stateDir)
{
    private readonly string _png = Path.Combine(stateDir, "avatar.png");
    private readonly string _url = Path.Combine(stateDir, "avatar-url.txt");

    public bool Write(byte[] png, string url)
    {
        try
        {
            Directory.CreateDirectory(stateDir);
            File.WriteAllBytes(_png, png);
            File.WriteAllText(_url, url);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string? CachedUrl()
    {
        try
        {
            string? url = File.Exists(_url) ? File.ReadAllText(_url).Trim() : null;
            return string.IsNullOrEmpty(url) ? null : url;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The cached photo as a PNG data URL, or null when there is none.</summary>
    public string? ReadDataUrl()
    {
        try
        {
            return File.Exists(_png) ? "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(_png)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
