namespace SynoFen.Core;

/// <summary>A running account of what the app did — for when it goes wrong.</summary>
public static class Log
{
    public static string Folder => Path.Combine(Config.DataFolder, "logs");
    private static string FilePath => Path.Combine(Folder, "synofen.log");

    private static readonly object Gate = new();

    private static bool _rotated;

    /// <summary>Adds a line to the log. A log that cannot be written is passed over: the app keeps working.</summary>
    public static void Write(string text)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                if (!_rotated)
                {
                    _rotated = true;
                    Rotate(FilePath, DateTime.Now);
                }
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The last <paramref name="lines"/> lines of the log, or "" when there is none.</summary>
    public static string Tail(int lines)
    {
        lock (Gate)
        {
            try { return string.Join(Environment.NewLine, File.ReadLines(FilePath).TakeLast(lines)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
        }
    }

    /// <returns>Whether the old file was moved aside.</returns>
    public static bool Rotate(string path, DateTime now)
    {
        var first = File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
        // The first ten characters of the first line are read as the start date. A file without
        // one is never rotated. For example, a log started on the 1st is moved aside from the 8th
        // on.
        if (first is null || first.Length < 10 || !DateTime.TryParse(first[..10], out var started) || now - started < TimeSpan.FromDays(7))
            return false;
        // "synofen.log" becomes "synofen.old.log", replacing any earlier one, so only one older
        // log is kept.
        File.Move(path, Path.ChangeExtension(path, ".old.log"), overwrite: true);
        return true;
    }
}
