namespace Evmeno.Desktop.Core;

/// <summary>
/// Where the service keeps the state it leaves behind.
/// </summary>
public static class StatePaths
{
    public const string Vendor = "Evmeno";

    public const string Product = "Guard";

    /// <summary>
    /// The folder the service writes to, under the common application data.
    /// </summary>
    public static string Directory
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // An empty result falls back to the usual Windows location, so the path never becomes
            // relative.
            if (string.IsNullOrWhiteSpace(root))
            {
                root = @"C:\ProgramData";
            }

            // For example C:\ProgramData\Evmeno\Guard.
            return Path.Combine(root, Vendor, Product);
        }
    }
}
