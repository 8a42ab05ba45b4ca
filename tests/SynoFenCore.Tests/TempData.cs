// Every test runs one at a time: Config.DataFolder and the install folders are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoFen.Core.Tests;

/// <summary>A temporary folder for one test, set as SynoFen's data folder, and deleted after it.</summary>
public sealed class TempData : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("synofen-test-").FullName;

    public TempData() => Config.DataFolder = Path.Combine(Root, "data");

    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
