/*
 * Tests CatalogueMaker on a products folder built on disk: one subfolder per product holding
 * id.json, one product also holding its icon, plus _links.json at the top. Read turns the folder
 * into entries and a list of problems, and ReadLinks reads the links. Write then saves the
 * catalogue with a .sig beside it, which Signing.Verify accepts only with the matching public key.
 */
namespace SynoFen.Core.Tests;

public class CatalogueMakerTests
{
    /// <summary>
    /// Bytes the icon check accepts; the broken-entry test swaps in three bytes that it reports as
    /// no PNG picture.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 7];

    /// <summary>A folder of product files with a good entry of each kind.</summary>
    private static string Products(TempData data)
    {
        var folder = data.Folder("products");
        // Writes products/id/id.json, the name Read looks for in each product folder, as the
        // empty-product problem shows.
        void Product(string id, string json)
        {
            File.WriteAllText(Path.Combine(data.Folder("products/" + id), id + ".json"), json);
        }
        // With no "kind", this entry fills the one kind the others leave, since the first test
        // expects each kind of Kinds.All exactly once.
        Product("site-survey", """
            { "id": "site-survey", "name": "Site Survey", "latest": "https://synofen.test/site-survey/latest.json",
              "uninstallKey": "{6F1C2A77-1111-4A2B-9C3D-5E6F7A8B9C0D}_is1", "exe": "SiteSurvey.exe", "processes": ["SiteSurvey"],
              "icon": "https://synofen.test/site-survey/icon.png", "iconFile": "icon.png" }
            """);
        // iconFile names this picture beside the json; its SHA-256 becomes the entry's IconSha256.
        File.WriteAllBytes(Path.Combine(folder, "site-survey", "icon.png"), Png);
        Product("beam-addin", """
            { "id": "beam-addin", "name": "Beam Add-in", "kind": "addin", "latest": "https://synofen.test/beam-addin/latest.json",
              "hostVersions": [2024, 2025], "trialDays": 14, "productId": "beam" }
            """);
        Product("beam-skill", """
            { "id": "beam-skill", "name": "Beam Skill", "kind": "skill", "latest": "https://synofen.test/beam-skill/latest.json",
              "worksWith": ["claude", "chatgpt"] }
            """);
        Product("beam-plugin", """
            { "id": "beam-plugin", "name": "Beam Plugin", "kind": "plugin", "latest": "https://synofen.test/beam-plugin/latest.json",
              "repo": "sample-owner/beam-plugin" }
            """);
        // A web entry passes with only a url and no "latest" address.
        Product("steel-tables", """
            { "id": "steel-tables", "name": "Steel Tables", "kind": "web", "url": "https://steel.example/", "yours": true }
            """);
        // _links.json sits beside the product folders and is read by ReadLinks.
        File.WriteAllText(Path.Combine(folder, "_links.json"), """{ "website": "https://synofen.test/" }""");
        return folder;
    }

    [Fact]
    public void A_folder_with_a_good_entry_of_each_kind_gives_a_signed_catalogue()
    {
        using var data = new TempData();
        var folder = Products(data);

        var (entries, problems) = CatalogueMaker.Read(folder);
        var (links, linkProblems) = CatalogueMaker.ReadLinks(folder);
        Assert.Empty(problems);
        Assert.Empty(linkProblems);
        // Ordering both sides compares the kinds as multisets, so each kind must appear once and
        // none twice.
        Assert.Equal(Kinds.All.Order(), entries.Select(Kinds.Of).Order());
        Assert.Equal(Signing.Sha256Hex(Path.Combine(folder, "site-survey", "icon.png")),
            entries.Single(e => e.Id == "site-survey").IconSha256);

        // A fresh key pair per run; Write signs with the private half.
        var keys = Signing.NewKeyPair();
        var file = Path.Combine(data.Root, "site", "catalogue.json");
        // Write makes the site folder, which does not exist yet, and puts catalogue.json.sig
        // beside the catalogue.
        CatalogueMaker.Write(entries, file, keys.PrivatePem, links);

        Assert.True(Signing.Verify(File.ReadAllBytes(file), File.ReadAllText(file + ".sig"), keys.PublicPem));
        // The public key of another pair must not verify the same signature.
        Assert.False(Signing.Verify(File.ReadAllBytes(file), File.ReadAllText(file + ".sig"), Signing.NewKeyPair().PublicPem));
    }

    [Fact]
    public void A_broken_entry_gives_its_problems()
    {
        using var data = new TempData();
        var folder = Products(data);
        // The entry gets an http latest address, an uninstall key Read reports as the example's,
        // and an exe with a folder part; processes is also left out.
        File.WriteAllText(Path.Combine(folder, "site-survey", "site-survey.json"), """
            { "id": "site-survey", "name": "Site Survey", "latest": "http://synofen.test/site-survey/latest.json",
              "uninstallKey": "{00000000-0000-0000-0000-000000000000}_is1", "exe": "bin\\SiteSurvey.exe",
              "icon": "https://synofen.test/site-survey/icon.png", "iconFile": "icon.png" }
            """);
        // Three bytes in place of the picture give the fourth fault.
        File.WriteAllBytes(Path.Combine(folder, "site-survey", "icon.png"), [1, 2, 3]);
        // A product folder without its id.json is the fifth problem, reported under the folder's
        // name.
        Directory.CreateDirectory(Path.Combine(folder, "empty-product"));

        var (_, problems) = CatalogueMaker.Read(folder);

        Assert.Contains(problems, p => p.StartsWith("empty-product\\: the folder must hold empty-product.json"));
        Assert.Contains(problems, p => p.EndsWith("\"latest\" must be the https address of its latest.json."));
        Assert.Contains(problems, p => p.EndsWith("\"uninstallKey\" is still the example's: use the application's AppId from its Inno Setup script, then _is1."));
        Assert.Contains(problems, p => p.EndsWith("\"exe\" must be a file name ending in .exe."));
        Assert.Contains(problems, p => p.EndsWith("the icon is not a PNG picture."));
        // Exactly five: leaving out processes is no problem, the other products stay good, and
        // each fault is reported once.
        Assert.Equal(5, problems.Count);
    }
}
