using System.Text.Json.Serialization;

namespace SynoFen.Core;

/// <summary>
/// These defaults apply on a first run and whenever settings.json cannot be read. Properties
/// missing from the file also keep their initial values.
/// </summary>
public sealed class AppSettings
{
    public bool CheckEvery4Hours { get; set; } = true;
    /// <summary>Cards by default; the table on request.</summary>
    public bool TableView { get; set; }
    public bool SignInSkipped { get; set; }
    public bool WebNoticeSeen { get; set; }
    public bool AutoUpdateClosed { get; set; }
    public bool DarkTheme { get; set; } = true;
    public bool TrayIcon { get; set; }
    public List<string> HiddenApps { get; set; } = new();
    public bool Notify { get; set; } = true;
    /// <summary>What has already been spoken in a balloon — id → version, so the same news
    /// is not spoken twice.</summary>
    public Dictionary<string, string> Announced { get; set; } = new();

    public static string FilePath => Path.Combine(Config.DataFolder, "settings.json");

    public static AppSettings Load() => Store.Read<AppSettings>(FilePath) ?? new AppSettings();

    public void Save() => Store.Write(FilePath, this);
}
