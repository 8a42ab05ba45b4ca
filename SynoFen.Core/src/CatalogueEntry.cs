namespace SynoFen.Core;

/// <summary>
/// One piece of software published through SynoFen, as catalogue.json describes it.
/// </summary>
public sealed record CatalogueEntry(
    string Id,
    string Name,
    string Description,
    string Icon,
    string Website,
    string Latest,
    string UninstallKey,
    string Exe,
    string[] Processes,
    string ProductId,
    int TrialDays,
    string Kind,
    bool CloseForUpdate = false,
    string LicenceFile = null,
    string IconSha256 = null,
    string Url = null,
    bool Yours = false,
    int[] HostVersions = null,
    string[] WorksWith = null,
    string GptUrl = null,
    string Repo = null);

/// <summary>
/// The kinds of content SynoFen publishes.
///
/// A product's kind is declared in catalogue.json; a missing or unknown kind is a desktop app.
/// </summary>
public static class Kinds
{
    public const string Desktop = "desktop";
    public const string Addin = "addin";
    public const string Skill = "skill";
    public const string Web = "web";
    public const string Plugin = "plugin";

    /// <summary>The kinds SynoFen knows, in the order they are listed.</summary>
    public static readonly string[] All = { Desktop, Addin, Plugin, Skill, Web };

    public static string Of(CatalogueEntry entry) => Of(entry.Kind);

    /// <summary>
    /// Case-insensitive, e.g. "AddIn" gives addin. Null, empty or unknown kinds all become Desktop.
    /// </summary>
    public static string Of(string kind) => (kind?.ToLowerInvariant()) switch
    {
        Addin => Addin,
        Skill => Skill,
        Web => Web,
        Plugin => Plugin,
        _ => Desktop
    };

    /// <summary>The name a group of this kind carries.</summary>
    public static string Title(string kind) => kind switch
    {
        Addin => "Add-ins",
        Plugin => "AI Plugins",
        Skill => "AI Skills",
        Web => "Web Platforms",
        _ => "Desktop Apps"
    };

    /// <summary>Which assistant a skill's recipe addresses – <c>claude</c> and <c>chatgpt</c> today.</summary>
    public static readonly string[] Assistants = { "claude", "chatgpt" };

    /// <summary>
    /// What a card shows under the product's name – where the product is at home. A web platform of our own says "By SynoFen",
    /// any other says "Recommended".
    /// </summary>
    public static string Badge(CatalogueEntry entry)
    {
        // Switches on the normalised kind, so the case and spelling of the raw catalogue value
        // don't matter here.
        switch (Of(entry))
        {
            // An add-in with no host versions falls through to default and gets no badge.
            case Addin when entry.HostVersions is { Length: > 0 } versions:
                // The order of versions doesn't matter. {2024} gives "Revit 2024", and {2025,
                // 2023, 2024} gives "Revit 2023 – 2025".
                return versions.Min() == versions.Max()
                    ? $"Revit {versions.Min()}"
                    : $"Revit {versions.Min()} \u2013 {versions.Max()}";
            case Skill when entry.WorksWith is { Length: > 0 } names:
                // Known assistants get their display spelling. Any other name is shown exactly as
                // written in the catalogue.
                return string.Join(" \u00b7 ", names.Select(n => n.ToLowerInvariant() switch { "claude" => "Claude", "chatgpt" => "ChatGPT", _ => n }));
            case Web:
                return entry.Yours ? "By SynoFen" : "Recommended";
            case Plugin:
                return "Claude plugin";
            // Desktop apps, and add-ins or skills without their lists, return null rather than an
            // empty badge.
            default:
                return null;
        }
    }

    /// <summary>Whether an address is an absolute https address.</summary>
    public static bool IsHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;
}
