/*
 * Tests the three add-on installers on zips built in a temporary folder. Skills, Addins and
 * Plugins each have their target folder pointed into TempData first; the tests then install, find,
 * and remove or forget an entry. Each refusal test checks that a bad package throws
 * InstallException and leaves the earlier install and its folders as they were.
 */
namespace SynoFen.Core.Tests;

/// <summary>Skills, Revit add-ins and Claude plugins: installed from their zips into temporary folders.</summary>
public class AddonTests
{
    [Fact]
    public void A_skill_is_added_to_Claude_Code_found_at_its_version_read_and_removed()
    {
        using var data = new TempData();
        // The Skills calls below work under Skills.Folder, so it is redirected into the temporary
        // data before any of them.
        Skills.Folder = data.Folder("skills");
        var entry = Sample.Entry(Kinds.Skill);
        // The zip holds one top folder, beam-check, and the File.Exists check below finds SKILL.md
        // under a folder of that name.
        var zip = data.Zip(("beam-check/SKILL.md", "# Beam check\nCheck a steel beam."));

        Skills.AddToClaudeCode(entry, "1.2.0", zip);

        Assert.Equal("1.2.0", Skills.Find(entry)!.Version);
        Assert.True(File.Exists(Path.Combine(Skills.Folder, "beam-check", "SKILL.md")));
        // Instructions reads the SKILL.md text from the zip that is passed in.
        Assert.StartsWith("# Beam check", Skills.Instructions(entry, zip));
        Skills.Remove(entry);
        Assert.Null(Skills.Find(entry));
    }

    [Fact]
    public void A_zip_without_SKILL_md_is_refused_and_the_skill_already_added_stays()
    {
        using var data = new TempData();
        Skills.Folder = data.Folder("skills");
        var entry = Sample.Entry(Kinds.Skill);
        // Here SKILL.md sits at the zip's root, yet the check below still finds one folder named
        // beam-check, as for a zip with a top folder.
        Skills.AddToClaudeCode(entry, "1.0.0", data.Zip(("SKILL.md", "# Beam check")));
        var bad = data.Zip(("README.md", "no skill"));

        // Both the install and the reading of instructions refuse a zip with no SKILL.md.
        Assert.Throws<InstallException>(() => Skills.AddToClaudeCode(entry, "2.0.0", bad));
        Assert.Throws<InstallException>(() => Skills.Instructions(entry, bad));

        Assert.Equal("1.0.0", Skills.Find(entry)!.Version);
        // Only the first skill's folder is left, so the refused install made no folder beside it.
        Assert.Equal(["beam-check"], Directory.GetDirectories(Skills.Folder).Select(Path.GetFileName));
    }

    [Fact]
    public void An_addin_goes_into_the_chosen_Revit_years_is_recorded_and_removed()
    {
        using var data = new TempData();
        Addins.AddinsFolder = data.Folder("addins");
        Addins.RevitFolder = data.Folder("revit");
        File.WriteAllText(Path.Combine(data.Folder("revit/Revit 2024"), "Revit.exe"), "");
        File.WriteAllText(Path.Combine(data.Folder("revit/Revit 2025"), "Revit.exe"), "");
        data.Folder("revit/Revit 2023");   // a folder left without Revit.exe is no Revit
        var entry = Sample.Entry(Kinds.Addin);
        var zip = data.Zip(("2024/beam-check.addin", "<RevitAddIns/>"), ("2024/beam-check/Beam.dll", "2024"),
                           ("2025/beam-check.addin", "<RevitAddIns/>"), ("2025/beam-check/Beam.dll", "2025"));

        // The host years come back as numbers in ascending order.
        Assert.Equal([2024, 2025], Addins.RevitYears());
        // Only 2025 is chosen, so the 2024 half of the package is left out, as Found shows.
        Addins.Install(entry, "2.0.0", zip, [2025]);

        Assert.Equal([2025], Addins.Found(entry).Keys);
        Assert.Equal("2.0.0", Addins.Find(entry)!.Version);
        // Install also records its files with Integrity under the entry's id, and Changed finds
        // none altered right after.
        Assert.Equal(2, Integrity.Read(entry.Id)!.Files.Length);     // the .addin and the .dll
        Assert.Empty(Integrity.Changed(entry.Id, "2.0.0")!);

        // Remove clears the Integrity record as well as the files.
        Addins.Remove(entry);
        Assert.Empty(Addins.Found(entry));
        Assert.Null(Integrity.Read(entry.Id));
    }

    [Fact]
    public void A_package_missing_a_chosen_year_changes_nothing()
    {
        using var data = new TempData();
        Addins.AddinsFolder = data.Folder("addins");
        var entry = Sample.Entry(Kinds.Addin);
        // Version 1.0.0 is installed for 2024 first, so the refused update has something to leave
        // alone.
        Addins.Install(entry, "1.0.0", data.Zip(("2024/beam-check.addin", "a"), ("2024/beam-check/Beam.dll", "1")), [2024]);
        var zip = data.Zip(("2024/beam-check.addin", "b"), ("2024/beam-check/Beam.dll", "2"));

        // 2026 is chosen but the zip has no 2026 folder, so Install throws.
        Assert.Throws<InstallException>(() => Addins.Install(entry, "2.0.0", zip, [2024, 2026]));

        Assert.Equal("1.0.0", Addins.Find(entry)!.Version);
        // The old Beam.dll still holds "1": none of the new package's files replaced it.
        Assert.Equal("1", File.ReadAllText(Path.Combine(Addins.AddinsFolder, "2024", "beam-check", "Beam.dll")));
        // No 2026 folder or other leftover folder was made.
        Assert.Equal(["2024"], Directory.GetDirectories(Addins.AddinsFolder).Select(Path.GetFileName));
    }

    [Fact]
    public void A_plugin_file_is_saved_and_noted_then_forgotten()
    {
        using var data = new TempData();
        Plugins.SaveFolder = data.Folder("downloads");
        var entry = Sample.Entry(Kinds.Plugin);

        // The zip holds plugin.json under .claude-plugin, and the saved file is named
        // id-version.plugin in SaveFolder.
        var saved = Plugins.Save(entry, "1.1.0", data.Zip((".claude-plugin/plugin.json", "{}")));

        Assert.Equal(Path.Combine(Plugins.SaveFolder, "beam-check-1.1.0.plugin"), saved);
        Assert.True(File.Exists(saved));
        Assert.Equal("1.1.0", Plugins.Find(entry)!.Version);
        Plugins.Forget(entry);
        Assert.Null(Plugins.Find(entry));
    }

    [Fact]
    public void A_file_that_is_no_plugin_is_refused_and_nothing_is_saved_or_noted()
    {
        using var data = new TempData();
        Plugins.SaveFolder = data.Folder("downloads");
        var entry = Sample.Entry(Kinds.Plugin);

        // plugin.json at the zip's root is refused; the accepted zip above kept it under
        // .claude-plugin.
        Assert.Throws<InstallException>(() => Plugins.Save(entry, "1.0.0", data.Zip(("plugin.json", "{}"))));

        // The refusal leaves no file in the save folder and no note of the entry.
        Assert.Empty(Directory.GetFiles(Plugins.SaveFolder));
        Assert.Null(Plugins.Find(entry));
    }

    [Fact]
    public void A_plugin_with_a_repository_gets_its_two_commands_and_one_with_an_unsafe_repository_none()
    {
        // Repo is given as owner/name.
        var entry = Sample.Entry(Kinds.Plugin) with { Repo = "sample-owner/beam-tools" };

        // The marketplace command takes the repository whole; the install command joins the entry
        // id and the repository's name with @, here beam-check@beam-tools.
        Assert.Equal(["/plugin marketplace add sample-owner/beam-tools", "/plugin install beam-check@beam-tools"],
            Plugins.Commands(entry));
        // A repository string carrying extra shell text, or no repository at all, gives null, so
        // no command is offered.
        Assert.Null(Plugins.Commands(entry with { Repo = "sample-owner/beam-tools; del *" }));
        Assert.Null(Plugins.Commands(entry with { Repo = null! }));
    }
}
