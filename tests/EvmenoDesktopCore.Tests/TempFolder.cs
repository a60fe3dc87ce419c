namespace Evmeno.Desktop.Core.Tests;

/// <summary>A fresh folder under the system temp folder, removed when the test ends.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("evmeno-").FullName;

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
