using System.IO;
using System.IO.Compression;

namespace SynoFen.Core;

/// <summary>Putting a skill where Claude Code keeps its own — no installer.</summary>
/// <remarks>A skill is a folder whose SKILL.md says what it does, so installing one is a copy.</remarks>
public static class Skills
{
    /// <summary>Where Claude Code looks for skills of its own.</summary>
    public static string Folder { get; set; } = Config.SkillsFolder;

    private const string VersionFile = ".synofen-version";

    public static string FolderOf(CatalogueEntry entry) => Path.Combine(Folder, entry.Id);

    public static bool WorksWith(CatalogueEntry entry, string assistant) =>
        entry.WorksWith?.Contains(assistant, StringComparer.OrdinalIgnoreCase) == true;

    public static InstalledApp? Find(CatalogueEntry entry)
    {
        var root = FolderOf(entry);
        if (!File.Exists(Path.Combine(root, "SKILL.md"))) return null;
        var version = File.Exists(Path.Combine(root, VersionFile))
            ? File.ReadAllText(Path.Combine(root, VersionFile)).Trim()
            : "0";
        return new InstalledApp(version, root, isBeta: false, path: null, bundleId: null);
    }

    public static void AddToClaudeCode(CatalogueEntry entry, string version, string zip)
    {
        Directory.CreateDirectory(Folder);

        // The archive is unpacked into a uniquely named hidden folder beside the skills, so a bad
        // download never touches the skill already installed. Being on the same volume lets
        // Directory.Move below succeed.
        var parked = Path.Combine(Folder, ".synofen-" + Guid.NewGuid().ToString("N"));
        try
        {
            try { ZipFile.ExtractToDirectory(zip, parked); }
            catch (InvalidDataException) { throw new InstallException("The download of " + entry.Name + " is not a skill file. Nothing was added."); }

            var root = RootOf(parked);
            if (root is null)
                throw new InstallException("The download of " + entry.Name + " has no SKILL.md. Nothing was added.");

            var target = FolderOf(entry);
            // Directory.Move fails if the target exists, so the old copy goes first.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(root, target);

            // This is written only after the move. A skill without this file is reported by Find
            // as version "0".
            File.WriteAllText(Path.Combine(target, VersionFile), version);
            Log.Write($"{entry.Name} {version}: added to Claude Code ({target})");
        }
        finally { if (Directory.Exists(parked)) Directory.Delete(parked, recursive: true); }
    }

    /// <summary>What another assistant is told: the skill's own SKILL.md.</summary>
    /// <remarks>A skill is nothing but what is written in SKILL.md — the same words, bundled
    /// for Claude Code, are how another assistant follows the same workflow.</remarks>
    public static string Instructions(CatalogueEntry entry, string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            // At most one '/' means SKILL.md is at the top or one folder down, the same two places
            // RootOf accepts.
            var skill = archive.Entries.FirstOrDefault(e => e.Name == "SKILL.md" && e.FullName.Count(c => c == '/') <= 1)
                ?? throw new InstallException("The download of " + entry.Name + " has no SKILL.md.");
            using var reader = new StreamReader(skill.Open());
            return reader.ReadToEnd();
        }
        catch (InvalidDataException) { throw new InstallException("The download of " + entry.Name + " is not a skill file."); }
    }

    public static void Remove(CatalogueEntry entry)
    {
        var root = FolderOf(entry);
        if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        Log.Write(entry.Name + ": removed from Claude Code");
    }

    /// <summary>Some bundles put the skill one folder down, under a folder named for the
    /// app; others put it at the top. Find it either way.</summary>
    private static string? RootOf(string folder)
    {
        if (File.Exists(Path.Combine(folder, "SKILL.md"))) return folder;
        var inside = Directory.GetDirectories(folder);
        // A skill is looked for one folder down only when the top holds exactly one folder and no
        // files. Anything else counts as no skill.
        return inside.Length == 1 && Directory.GetFiles(folder).Length == 0
            && File.Exists(Path.Combine(inside[0], "SKILL.md"))
            ? inside[0] : null;
    }
}
