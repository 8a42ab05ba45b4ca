/*
 * Tests IconCache and Log. IconCache downloads an entry's icon, keeps it only when it is a PNG
 * matching the entry's IconSha256 pin, and returns the kept path on later calls. Log appends
 * time-stamped lines, reads the last ones back and moves an old log aside. A counting
 * HttpMessageHandler answers in place of the network.
 */
using System.Net;
using System.Security.Cryptography;

namespace SynoFen.Core.Tests;

public class IconCacheTests
{
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

    /// <summary>Answers every request with the same bytes, so no test reaches the network.</summary>
    private sealed class Answer(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests, so a test can show that the second lookup was served from the cache.
        /// </summary>
        public int Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    private static CatalogueEntry Pinned(string sha256) =>
        Sample.Entry(Kinds.Desktop) with { Icon = "https://synofen.test/beam-check/icon.png", IconSha256 = sha256 };

    [Fact]
    public async Task A_pinned_PNG_is_kept_and_found_again_without_a_second_download()
    {
        using var data = new TempData();
        var answer = new Answer(Png);
        using var http = new HttpClient(answer);
        // The pin is the upper-case hex SHA-256 of the same bytes the handler returns, so the
        // download matches it.
        var entry = Pinned(Convert.ToHexString(SHA256.HashData(Png)));

        var path = await IconCache.GetAsync(http, entry);

        Assert.Equal(Png, File.ReadAllBytes(path!));
        Assert.Equal(path, IconCache.Cached(entry));
        Assert.Equal(path, await IconCache.GetAsync(http, entry));
        // One request for three lookups: Cached and the second GetAsync read the kept file.
        Assert.Equal(1, answer.Asked);
    }

    [Fact]
    public async Task A_picture_that_does_not_match_its_pin_or_is_no_PNG_is_not_kept()
    {
        using var data = new TempData();
        using var http = new HttpClient(new Answer(Png));
        // The pin is taken from other bytes, so the downloaded PNG fails it.
        var otherPin = Pinned(Convert.ToHexString(SHA256.HashData([1, 2, 3])));

        Assert.Null(await IconCache.GetAsync(http, otherPin));
        Assert.Null(IconCache.Cached(otherPin));
        // Nothing was written to the cache folder, if the folder was made at all.
        Assert.False(Directory.Exists(IconCache.Folder) && Directory.EnumerateFiles(IconCache.Folder).Any());

        Assert.Null(IconCache.Problem(Png));
        Assert.NotNull(IconCache.Problem([1, 2, 3]));
        // Problem refuses bytes longer than CatalogueMaker.MaxIconBytes, even when they start like
        // the accepted picture.
        Assert.NotNull(IconCache.Problem([.. Png, .. new byte[CatalogueMaker.MaxIconBytes]]));
    }
}

public class LogTests
{
    [Fact]
    public void Written_lines_come_back_from_Tail()
    {
        using var data = new TempData();
        // Tail gives an empty string before anything is written.
        Assert.Equal("", Log.Tail(5));

        Log.Write("first");
        Log.Write("second");

        var lines = Log.Tail(1).Split(Environment.NewLine);
        Assert.Single(lines);
        // Each line is the date and time as yyyy-MM-dd HH:mm:ss, two spaces, then the text.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  second$", lines[0]);
        Assert.Contains("first", Log.Tail(2));
    }

    [Fact]
    public void A_log_started_a_week_ago_is_moved_aside()
    {
        using var data = new TempData();
        var path = Path.Combine(data.Folder("logs"), "synofen.log");
        File.WriteAllText(path, "2026-12-01 09:00:00  started\n");

        // The clock is passed in: six days and fourteen hours after the first line's stamp the log
        // stays, and at seven days Rotate moves it.
        Assert.False(Log.Rotate(path, new DateTime(2026, 12, 7, 23, 0, 0)));
        Assert.True(Log.Rotate(path, new DateTime(2026, 12, 8, 9, 0, 0)));

        Assert.False(File.Exists(path));
        // The moved log keeps its content as synofen.old.log in the same folder.
        Assert.StartsWith("2026-12-01", File.ReadAllText(Path.Combine(data.Root, "logs", "synofen.old.log")));
    }
}
