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

/// <summary>Catalogue entries and packages as the tests need them.</summary>
public static class Sample
{
    public static CatalogueEntry Entry(string kind, string id = "beam-check", string? productId = null, string? licenceFile = null) =>
        new(id, "Beam Check", "Checks a steel beam.", null!, "https://synofen.test/beam-check", "https://synofen.test/beam-check/latest.json",
            "", "", [], productId!, 0, kind, LicenceFile: licenceFile!);

    public static AppListing Listing(CatalogueEntry entry, string? version) =>
        new(entry, version is null ? null : new ReleaseInfo(version, "2026-12-01", "https://synofen.test/f.zip", 10, "00", null), null);

    /// <summary>A zip holding the given text files.</summary>
    public static string Zip(this TempData data, params (string Path, string Text)[] files)
    {
        var source = Path.Combine(data.Root, "zip-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(source, path))!);
            File.WriteAllText(Path.Combine(source, path), text);
        }
        var zip = source + ".zip";
        System.IO.Compression.ZipFile.CreateFromDirectory(source, zip);
        return zip;
    }
}
