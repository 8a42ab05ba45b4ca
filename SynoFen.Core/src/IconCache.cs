using System.Security.Cryptography;

namespace SynoFen.Core;

/// <summary>The pictures on the cards, pinned by the SHA-256 the signed catalogue gives, and kept on this PC.</summary>
public static class IconCache
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static string Folder => Path.Combine(Config.DataFolder, "icons");

    private static string FileOf(CatalogueEntry entry) => Path.Combine(Folder, entry.Id + ".png");

    /// <summary>What is wrong with a picture, or <c>null</c> when it is a PNG of a fit size.</summary>
    public static string? Problem(byte[] picture) =>
        picture.Length > CatalogueMaker.MaxIconBytes ? $"the icon is larger than {CatalogueMaker.MaxIconBytes / 1024} KB."
        : !picture.AsSpan().StartsWith(PngSignature) ? "the icon is not a PNG picture."
        : null;

    /// <summary>The kept icon of an entry, downloaded first when it is not kept yet; <c>null</c> without a pin or
    /// when the download is not the pinned picture.</summary>
    public static async Task<string?> GetAsync(HttpClient http, CatalogueEntry entry)
    {
        if (Cached(entry) is { } kept) return kept;
        if (string.IsNullOrEmpty(entry.IconSha256) || !Uri.TryCreate(entry.Icon, UriKind.Absolute, out var url)) return null;
        try
        {
            Net.EnsureAllowed(url);
            var picture = await http.GetByteArrayAsync(url);
            if (!Convert.ToHexString(SHA256.HashData(picture)).Equals(entry.IconSha256, StringComparison.OrdinalIgnoreCase)
                || Problem(picture) is not null)
            {
                Log.Write($"{entry.Id}: the icon is not the one the catalogue names, so it was not kept");
                return null;
            }
            Directory.CreateDirectory(Folder);
            await File.WriteAllBytesAsync(FileOf(entry), picture);
            return FileOf(entry);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Log.Write($"{entry.Id}: icon not fetched ({ex.Message})");
            return null;
        }
    }

    /// <summary>The kept icon, while it still matches its pin; otherwise <c>null</c>.</summary>
    public static string? Cached(CatalogueEntry entry)
    {
        var file = FileOf(entry);
        try
        {
            return !string.IsNullOrEmpty(entry.IconSha256) && File.Exists(file)
                && Signing.Sha256Hex(file).Equals(entry.IconSha256, StringComparison.OrdinalIgnoreCase) ? file : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
