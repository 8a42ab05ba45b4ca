using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SynoFen.Core
{
    /// <summary>Makes the site's catalogue. There is one folder per product: <code>&lt;id&gt;\&lt;id&gt;.json</code> per
    /// application (id and file name the same) plus, where it has one, its logo beside it (<c>iconFile</c>), and
    /// <c>_links.json</c> beside them with the shared accounts, so the application JSONs do not each carry them. This
    /// reads and checks them, and writes the catalogue with its signature.</summary>
    public static partial class CatalogueMaker
    {
        /// <summary>The ceiling a logo may be.</summary>
        public const int MaxIconBytes = 256 * 1024;

        /// <summary>Reads every one and returns the catalogue, plus what is wrong with any of them.</summary>
        public static (CatalogueEntry[] Entries, List<string> Problems) Read(string folder)
        {
            var problems = new List<string>();
            var entries = new List<CatalogueEntry>();
            var files = Files(folder, problems);
            if (files.Length == 0) problems.Add(folder + ": no application files (<id>\\<id>.json) were found.");

            // Sorted so the problems come out in the same order on every machine, whatever order
            // the file system lists them in.
            foreach (var file in files.Order())
            {
                var name = Path.GetRelativePath(folder, file);    // <id>\<id>.json, as the problems name it
                void Need(bool ok, string sentence) { if (!ok) problems.Add(name + ": " + sentence); }

                var home = Path.GetDirectoryName(file)!;          // this product's folder: the logo it names is beside it
                Source? s;
                // Only malformed JSON is caught; a file that cannot be read throws out of Read
                // altogether.
                try { s = JsonSerializer.Deserialize<Source>(File.ReadAllText(file), CatalogueClient.Json); }
                catch (JsonException e) { problems.Add(name + ": not valid JSON (" + e.Message + ")."); continue; }
                // The text "null" deserializes to null rather than throwing, so it is reported
                // separately.
                if (s == null) { problems.Add(name + ": empty."); continue; }

                var id = s.Id;
                Need(id != null && IdPattern().IsMatch(id), "\"id\" must be lower-case letters, digits and hyphens (e.g. local-chat).");
                // Compared with s.Id, not id, so a null id also fails here and the message shows
                // an empty name; both checks report, not just the first.
                Need(Path.GetFileNameWithoutExtension(file) == s.Id, "the file must be named after its id (" + s.Id + ".json).");
                Need(!string.IsNullOrWhiteSpace(s.Name), "\"name\" is missing.");
                // A missing kind, or "app", is a desktop application; anything else must be one of
                // the named kinds, and the branch below is chosen by Kinds.Of rather than by the
                // raw text.
                Need(s.Kind is null or "app" || Kinds.All.Contains(s.Kind), "\"kind\" must be desktop, addin, skill, plugin or web.");
                Need(s.HostVersions == null || s.HostVersions.All(v => v is >= 2019 and <= 2040), "\"hostVersions\" must be Revit years, e.g. [2024, 2025, 2026].");
                Need(s.WorksWith == null || s.WorksWith.All(a => Kinds.Assistants.Contains(a)), "\"worksWith\" may list only claude and chatgpt.");
                // Kinds.Of is called per branch; it maps a null kind to the same thing as "app",
                // so the else at the end takes both.
                if (Kinds.Of(s.Kind) == Kinds.Web)
                {
                    // What a website is: there is no installer, nothing runs on the member's machine, so nothing to
                    // close, test, launch or uninstall. Only an address to open, and a logo that travels in the
                    // catalogue, like an add-in's.
                    Need(Https(s.Url), "\"url\" must be the https address of the website.");
                    Need(s.Icon == null || Https(s.Icon), "\"icon\" must be the https address of icon.png.");
                    Need((s.Icon == null) == (s.IconFile == null), "\"icon\" and \"iconFile\" go together: the address on the website and the same file on this PC.");
                    // Entries are added even when a check above has failed, so the duplicate
                    // checks below still see them; a caller must not write the catalogue while
                    // problems is non-empty.
                    entries.Add(new CatalogueEntry(s.Id ?? "", s.Name ?? "", s.Description, s.Icon, s.Website, "", "", "", null, null, 0, Kinds.Web, false, null,
                                                   Pin(s, home, name, problems), Url: s.Url, Yours: s.Yours));
                }
                else
                {
                    Need(Https(s.Latest), "\"latest\" must be the https address of its latest.json.");
                    if (Kinds.Of(s.Kind) == Kinds.Skill)
                    {
                        // What a skill is: that it works in Claude or ChatGPT or in both, told so in the catalogue,
                        // with the address of its own place at ChatGPT beside it where it has one.
                        // No uninstaller, nothing to close, no licence.
                        Need(s.WorksWith is { Length: > 0 }, "\"worksWith\" must name claude, chatgpt or both.");
                        Need(s.GptUrl == null || Https(s.GptUrl), "\"gptUrl\" must be the https address of the skill's GPT.");
                        Need(s.Icon == null || Https(s.Icon), "\"icon\" must be the https address of icon.png.");
                        Need((s.Icon == null) == (s.IconFile == null), "\"icon\" and \"iconFile\" go together: the address on the website and the same file on this PC.");
                        entries.Add(new CatalogueEntry(s.Id ?? "", s.Name ?? "", s.Description, s.Icon, s.Website, s.Latest ?? "", "", "", null, null, 0, Kinds.Skill, false, null,
                                                       Pin(s, home, name, problems), WorksWith: s.WorksWith, GptUrl: s.GptUrl));
                    }
                    else if (Kinds.Of(s.Kind) == Kinds.Plugin)
                    {
                        // What a plugin is: no installer, so none of what follows: no uninstaller to find, nothing to
                        // close, nothing to launch, no licence to check: the repository to download and the site it lives on.
                        Need(s.Repo == null || Plugins.IsRepo(s.Repo), "\"repo\" must be the plugin's GitHub repository as owner/name (e.g. sample-owner/ar-plan-generator).");
                        Need(s.Website == null || Https(s.Website), "\"website\" must be an https address.");
                        Need(s.Icon == null || Https(s.Icon), "\"icon\" must be the https address of icon.png.");
                        Need((s.Icon == null) == (s.IconFile == null), "\"icon\" and \"iconFile\" go together: the address on the website and the same file on this PC.");
                        entries.Add(new CatalogueEntry(s.Id ?? "", s.Name ?? "", s.Description, s.Icon, s.Website, s.Latest ?? "", "", "", null, null, 0, Kinds.Plugin, false, null,
                                                       Pin(s, home, name, problems), Repo: s.Repo));
                    }
                    else if (Kinds.Of(s.Kind) == Kinds.Addin)
                    {
                        // What an add-in is: the Revit years it installs for, its trial and its licence.
                        var hosts = s.HostVersions;
                        // A [] list fails here as well as a missing one; an add-in with no Revit
                        // year would install for nothing.
                        Need(hosts is { Length: > 0 }, "\"hostVersions\" must list the Revit years it works with, e.g. [2024, 2025, 2026].");
                        Need(s.Icon == null || Https(s.Icon), "\"icon\" must be the https address of icon.png.");
                        Need((s.Icon == null) == (s.IconFile == null), "\"icon\" and \"iconFile\" go together: the address on the website and the same file on this PC.");
                        var td = s.TrialDays;
                        // TrialDays is an int with no null, so a file that leaves it out reads as
                        // 0 and passes.
                        Need(td is >= 0 and <= 90, "\"trialDays\" must be 0 to 90.");
                        // Any ".." is refused, not just a leading one, so %LOCALAPPDATA%\A\..\..\B
                        // cannot step out of the folder.
                        Need(s.LicenceFile == null || (s.LicenceFile.StartsWith("%LOCALAPPDATA%\\", StringComparison.OrdinalIgnoreCase) && !s.LicenceFile.Contains("..")), "\"licenceFile\" must start with %LOCALAPPDATA%\\ (and contain no ..).");
                        entries.Add(new CatalogueEntry(s.Id ?? "", s.Name ?? "", s.Description, s.Icon, s.Website, s.Latest ?? "", "", "", null,
                                                       s.ProductId, td, Kinds.Addin, false, s.LicenceFile,
                                                       Pin(s, home, name, problems), HostVersions: hosts));
                    }
                    else
                    {
                        Need(!string.IsNullOrWhiteSpace(s.UninstallKey), "\"uninstallKey\" is missing (e.g. {AppId-GUID}_is1).");
                        // An uninstall key that still begins with the all-zero GUID prefix was
                        // copied from Example unchanged; it is caught here so that two such
                        // products are not also reported only as a duplicate key.
                        Need(s.UninstallKey?.StartsWith("{00000000-") != true, "\"uninstallKey\" is still the example's: use the application's AppId from its Inno Setup script, then _is1.");
                        var exe = s.Exe;
                        // A bare file name only: a backslash or slash would let the entry point
                        // outside the application's own folder.
                        Need(exe != null && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !exe.Contains('\\') && !exe.Contains('/'), "\"exe\" must be a file name ending in .exe.");
                        Need(s.Website == null || Https(s.Website), "\"website\" must be an https address.");
                        Need(s.Icon == null || Https(s.Icon), "\"icon\" must be the https address of icon.png.");
                        Need((s.Icon == null) == (s.IconFile == null), "\"icon\" and \"iconFile\" go together: the address on the website and the same file on this PC.");
                        var td = s.TrialDays;
                        Need(td is >= 0 and <= 90, "\"trialDays\" must be 0 to 90.");
                        Need(s.LicenceFile == null || (s.LicenceFile.StartsWith("%LOCALAPPDATA%\\", StringComparison.OrdinalIgnoreCase) && !s.LicenceFile.Contains("..")), "\"licenceFile\" must start with %LOCALAPPDATA%\\ (and contain no ..).");
                        entries.Add(new CatalogueEntry(s.Id ?? "", s.Name ?? "", s.Description, s.Icon, s.Website, s.Latest ?? "", s.UninstallKey ?? "",
                                                       s.Exe ?? "", s.Processes, s.ProductId, td, s.Kind ?? "app", s.CloseForUpdate, s.LicenceFile,
                                                       Pin(s, home, name, problems), HostVersions: s.HostVersions, WorksWith: s.WorksWith));
                    }
                }
            }

            // Two products sharing an id or an uninstall key: the reconciliation would mistake one for the other.
            foreach (var g in entries.GroupBy(e => e.Id).Where(g => g.Count() > 1)) problems.Add("the id " + g.Key + " is used twice.");
            // Entries without an uninstall key (websites, skills, plugins, add-ins) carry "" and
            // are left out, or every one of them would collide with the others. Keys compare
            // ignoring case, so {ABC}_is1 and {abc}_is1 count as the same.
            foreach (var g in entries.Where(e => e.UninstallKey.Length > 0).GroupBy(e => e.UninstallKey, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                problems.Add("the uninstallKey " + g.Key + " is used twice.");

            // Sorted by display name for the catalogue; the problems keep the order the files were
            // read in, which is sorted by path.
            return (entries.OrderBy(e => e.Name).ToArray(), problems);
        }

        /// <summary>The application files: any <c>*.json</c> at the top whose name does not begin with <c>_</c>, and the
        /// main file <code>&lt;id&gt;\&lt;id&gt;.json</code> of each product's folder, named after the folder. Folders beginning
        /// with <c>_</c> or <c>.</c> are skipped; a folder whose main file is missing is reported once, for the folder as a
        /// whole, and nothing at all is read from it.</summary>
        private static string[] Files(string folder, List<string> problems)
        {
            // A missing folder yields no files, and Read then reports it once as having none.
            if (!Directory.Exists(folder)) return [];
            var all = Directory.GetFiles(folder, "*.json")                          // a file at the top, bar one beginning with _
                               .Where(f => !Path.GetFileName(f).StartsWith('_')).ToList();
            foreach (var dir in Directory.GetDirectories(folder).Where(d => !Path.GetFileName(d).StartsWith('_') && !Path.GetFileName(d).StartsWith('.')))
            {
                // For a folder "local-chat" this is local-chat\local-chat.json; any other JSON
                // beside it, such as a logo's data, is ignored.
                var main = Path.Combine(dir, Path.GetFileName(dir) + ".json");      // only the main file: others there are not the product's
                if (File.Exists(main)) all.Add(main);
                else problems.Add(Path.GetFileName(dir) + "\\: the folder must hold " + Path.GetFileName(dir) + ".json (a folder per product, named after its id).");
            }
            return all.ToArray();
        }

        /// <summary>The folder a product's own files are in: its own folder under the given one when that holds
        /// <c>&lt;id&gt;.json</c>, otherwise the given folder itself.</summary>
        public static string HomeOf(string folder, string id)
            => File.Exists(Path.Combine(folder, id, id + ".json")) ? Path.Combine(folder, id) : folder;

        /// <summary>The logo pinned by SHA-256: the file iconFile names, beside the product's JSON unless the path is
        /// rooted. A file that does not exist, or is not a fit picture, is not pinned as anything, and is reported.</summary>
        private static string? Pin(Source s, string folder, string name, List<string> problems)
        {
            if (s.IconFile is not { } icon) return null;   // no logo: nothing to pin
            // A rooted iconFile is used as it stands; a relative one is taken from the product's
            // own folder, not from the working directory.
            var path = Path.IsPathRooted(icon) ? icon : Path.Combine(folder, icon);
            if (!File.Exists(path)) { problems.Add(name + ": the icon file " + path + " does not exist."); return null; }
            // The bytes are checked before hashing, so a file that is not a fit picture never gets
            // a pin the client would then accept.
            if (IconCache.Problem(File.ReadAllBytes(path)) is { } bad) { problems.Add(name + ": " + bad); return null; }
            // The hash is of the file as it is now; changing the logo later without rebuilding the
            // catalogue makes the pin stop matching.
            return Signing.Sha256Hex(path);
        }

        /// <summary>Reads _links.json in the folder, the shared accounts, kept in this one file instead of in each
        /// product's, so when an account changes it changes once. Absence is not a problem: it means this one is not
        /// written yet.</summary>
        public static (SiteLinks? Links, List<string> Problems) ReadLinks(string folder)
        {
            var file = Path.Combine(folder, "_links.json");
            // No file means no links yet, which is not a problem; the catalogue is then written
            // with none.
            if (!File.Exists(file)) return (null, []);
            SiteLinks? l;
            try { l = JsonSerializer.Deserialize<SiteLinks>(File.ReadAllText(file), CatalogueClient.Json); }
            catch (JsonException e) { return (null, ["_links.json: not valid JSON (" + e.Message + ")."]); }
            // A file holding only "null" is treated the same as no file.
            if (l == null) return (null, []);

            List<string> problems = [];
            // Empty or blank fields are allowed and skipped; only a filled-in one must be https.
            foreach (var (field, value) in new[] { ("website", l.Website), ("gitHub", l.GitHub), ("linkedIn", l.LinkedIn), ("youTube", l.YouTube), ("instagram", l.Instagram), ("tikTok", l.TikTok) })
                if (!string.IsNullOrWhiteSpace(value) && !Https(value)) problems.Add("_links.json: \"" + field + "\" must be an https address.");
            return (l, problems);
        }

        /// <summary>Writes the catalogue and its signature: no BOM, so a server does not have to promise one to serve it.</summary>
        public static byte[] Write(CatalogueEntry[] entries, string outFile, string privatePem, SiteLinks? links = null)
        {
            // SerializeToUtf8Bytes writes no BOM, and these exact bytes are what get signed, so
            // the file and the signature match byte for byte.
            var json = JsonSerializer.SerializeToUtf8Bytes(new Catalogue(entries, links), CatalogueClient.Json);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outFile))!);
            File.WriteAllBytes(outFile, json);
            // The signature is written after the catalogue; if signing throws, the new catalogue
            // is left beside an old or missing .sig.
            File.WriteAllText(outFile + ".sig", Signing.Sign(json, privatePem));
            return json;
        }

        /// <summary>An example application file.</summary>
        public static string Example => """
{
  "id": "local-chat",
  "name": "LocalChat",
  "description": "Team chat with history, on your own server.",
  "icon": "https://vendor.example/local-chat/icon.png",
  "iconFile": "local-chat.png",
  "website": "https://vendor.example/local-chat",
  "latest": "https://vendor.example/local-chat/latest.json",
  "uninstallKey": "{00000000-0000-0000-0000-000000000000}_is1",
  "exe": "LocalChat.exe",
  "processes": [ "LocalChat" ],
  "productId": "local-chat",
  "trialDays": 14,
  "kind": "app",
  "closeForUpdate": false,
  "licenceFile": "%LOCALAPPDATA%\\LocalChat\\licence.dat"
}
""";

        /// <summary>Every address in the catalogue comes from the network, so it must be the network's address.</summary>
        private static bool Https(string? url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

        /// <summary>
        /// Lower-case words joined by single hyphens: "local-chat" passes, "-chat", "local--chat"
        /// and "Local" do not.
        /// </summary>
        [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
        private static partial Regex IdPattern();

        /// <summary>What a maintainer writes for one product. Which fields are checked depends on its kind.</summary>
        public sealed record Source(
            string? Id, string? Name, string? Description, string? Icon,
            string? IconFile,                                        // where the logo is, in the project: pinned in the catalogue by its hash
            string? Website, string? Latest,
            string? UninstallKey, string? Exe, string[]? Processes, string? ProductId, int TrialDays, string? Kind,
            bool CloseForUpdate, string? LicenceFile,
            // What a website needs and nothing else does: there is no installer, nothing runs here, nothing to close,
            // launch or uninstall; only its address.
            string? Url = null, bool Yours = false,
            // None of this for any other kind, so each one untouched says what it always has.
            int[]? HostVersions = null,                              // which Revit years this installs for
            string[]? WorksWith = null,                              // which assistants a skill works in
            string? GptUrl = null,                                   // a skill with a page of its own at ChatGPT
            string? Repo = null);                                    // a plugin's repository on GitHub, as owner/name
    }
}
