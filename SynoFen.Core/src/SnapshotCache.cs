/*
 * Keeps the snapshot of the last check in the data folder as JSON, through Store.
 */
namespace SynoFen.Core;

public static class SnapshotCache
{
    public static string FilePath => Path.Combine(Config.DataFolder, "last-check.json");

    /// <summary>
    /// Gives null when the file is missing or unreadable, so callers must handle having no earlier
    /// check.
    /// </summary>
    public static Snapshot? Load() => Store.Read<Snapshot>(FilePath);

    public static void Save(Snapshot snapshot) => Store.Write(FilePath, snapshot);
}
