namespace SynoFen.Core.Tests;

/// <summary>Downloads of a signed release from the stand-in service, and the download folder's upkeep.</summary>
public class InstallerTests
{
    /// <summary>Records each report as it is made (Progress&lt;T&gt; would post them to other threads).</summary>
    private sealed class Reports : List<double>, IProgress<double>
    {
        /// <summary>
        /// Report adds on the calling thread, so the list holds every value in order once
        /// DownloadAsync returns.
        /// </summary>
        public void Report(double value) => Add(value);
    }

    private static Task<ReleaseInfo> SelfRelease(Service s) =>
        s.Catalogue.ReadReleaseAsync(new Uri(s.Base, "synofen/latest.json"));

    [Fact]
    public async Task The_download_is_the_published_file_and_progress_reaches_one()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var release = await SelfRelease(s);
        var folder = data.Folder("downloads");
        var reports = new Reports();

        var file = await new Installer(s.Http, folder).DownloadAsync("SynoFen", release, reports);

        Assert.Equal(release.Sha256, Signing.Sha256Hex(file));
        Assert.Equal([file], Directory.GetFiles(folder));
        // The saved file takes the last segment of the release's file address.
        Assert.Equal(Path.GetFileName(new Uri(release.File).LocalPath), Path.GetFileName(file));
        Assert.Equal(0, reports[0]);
        Assert.Equal(1, reports[^1]);
        // Progress never goes down: the list equals its own sorted copy.
        Assert.Equal(reports.Order(), reports);
    }

    [Fact]
    public async Task A_download_unlike_the_release_is_refused_and_nothing_is_left()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var release = await SelfRelease(s);
        var folder = data.Folder("downloads");
        var installer = new Installer(s.Http, folder);

        // Each copy of the release changes one field: the hash, or the size by one byte.
        foreach (var unlike in new[] { release with { Sha256 = new string('0', 64) }, release with { Size = release.Size + 1 } })
        {
            await Assert.ThrowsAsync<InstallException>(() => installer.DownloadAsync("SynoFen", unlike));
            // Checked after each refusal, so neither attempt leaves a file, partial or whole.
            Assert.Empty(Directory.GetFiles(folder));
        }
    }

    [Fact]
    public void Partial_downloads_are_cleared_alone_and_cleaning_empties_the_folder()
    {
        using var data = new TempData();
        var folder = data.Folder("downloads");
        foreach (var name in new[] { "a.exe.part", "b.exe", "notes.partial" }) File.WriteAllText(Path.Combine(folder, name), name);
        using var http = Net.NewClient();
        var installer = new Installer(http, folder);

        installer.ClearPartial();
        // Only names ending in .part go; notes.partial has a longer ending and stays.
        Assert.Equal(["b.exe", "notes.partial"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());

        installer.CleanDownloads();
        Assert.Empty(Directory.GetFiles(folder));
        // Cleaning a folder that was never made throws nothing.
        new Installer(http, Path.Combine(data.Root, "never-made")).CleanDownloads();
    }
}
