using System.Text.Json;

namespace SynoFen.Core;

/// <summary>JSON on disk — used the same way everywhere it is used.</summary>
/// <remarks>A file that cannot be read is a file the app has never had, and a place that
/// cannot be written does not stop the app working — it only cannot remember.</remarks>
internal static class Store
{
    public static T? Read<T>(string path) where T : class
    {
        // A missing file raises FileNotFoundException, which is an IOException, so a first run
        // reads as null.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), CatalogueClient.Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The new file is written beside the old one and then moved over it, so an interrupted
            // write leaves the previous file whole.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, CatalogueClient.Json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("could not save " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }
}
