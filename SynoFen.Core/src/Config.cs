using System.Reflection;

namespace SynoFen.Core;

/// <summary>Where SynoFen keeps its files, and the addresses it reads.</summary>
/// <remarks>Two environment variables point a copy at another site, such as a stand-in on this PC:
/// <c>SYNOFEN_SITE</c> (its base address) and <c>SYNOFEN_PUBLIC_KEY</c> (the PEM of the key its catalogue is
/// signed with).</remarks>
public static class Config
{
    /// <summary>SynoFen's own files: settings, log, records. Settable, so a test keeps to a folder of its own.</summary>
    public static string DataFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoFen");

    /// <summary>Where installers are downloaded before they run.</summary>
    public static string DownloadFolder => Path.Combine(DataFolder, "downloads");

    /// <summary>The user's own Downloads folder.</summary>
    public static string DownloadsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>Where Claude Code looks for skills.</summary>
    public static string SkillsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "skills");

    /// <summary>Revit's add-ins, one folder per year.</summary>
    public static string RevitAddinsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

    /// <summary>Where the Revit programs are installed.</summary>
    public static string RevitProgramFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk");

    /// <summary>The name of SynoFen's value under the Run key.</summary>
    public const string RunValueName = "SynoFen";

    /// <summary>The website; it ends in "/", so the addresses below are relative to it.</summary>
    public static Uri SiteBase { get; } =
        new(Environment.GetEnvironmentVariable("SYNOFEN_SITE") is { Length: > 0 } site
            ? site.TrimEnd('/') + "/" : "https://synofen.com/");

    public static Uri CatalogueUrl => new(SiteBase, "catalogue.json");

    /// <summary>SynoFen's own latest release.</summary>
    public static Uri SelfUpdateUrl => new(SiteBase, "synofen/latest.json");

    /// <summary>The account and licence service: its requests are relative (<c>api/...</c>).</summary>
    public static Uri LicenceBase => SiteBase;

    /// <summary>The public key the catalogue and releases are signed with. No key is built in yet.</summary>
    public static string PublicKeyPem { get; } = Environment.GetEnvironmentVariable("SYNOFEN_PUBLIC_KEY") ?? "";

    /// <summary>The program's version, in three parts.</summary>
    public static string Version { get; } =
        ((Assembly.GetEntryAssembly() ?? typeof(Config).Assembly).GetName().Version ?? new Version(1, 0, 0)).ToString(3);
}
