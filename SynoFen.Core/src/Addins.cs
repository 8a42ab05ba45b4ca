using System.IO.Compression;

namespace SynoFen.Core;

/// <summary>Finds, installs, updates and removes Revit add-ins. A Revit add-in is a <c>.addin</c> fragment that
/// tells Revit where the real files are.</summary>
public static class Addins
{
    private const string VersionFile = ".synofen-version";

    /// <summary>The directory the add-ins live in, one folder per Revit year.</summary>
    public static string AddinsFolder { get; set; } = Config.RevitAddinsFolder;

    public static string RevitFolder { get; set; } = Config.RevitProgramFolder;

    /// <summary>The years with a Revit installed on this machine, read from the <c>Revit 20XX</c> folders
    /// that hold a <c>Revit.exe</c>. An empty list means Revit was not found.</summary>
    public static int[] RevitYears()
    {
        if (!Directory.Exists(RevitFolder)) return [];
        return Directory.GetDirectories(RevitFolder, "Revit 20??")
            .Select(d =>
            {
                string name = Path.GetFileName(d);
                // "Revit " is six characters, so the slice is the four-digit year; a folder
                // without Revit.exe maps to 0 and is dropped.
                return int.TryParse(name[6..], out int year) && File.Exists(Path.Combine(d, "Revit.exe")) ? year : 0;
            })
            .Where(y => y > 0).Order().ToArray();
    }

    /// <summary>True when the entry says nothing about its host version (a standalone tool has no
    /// <c>hostVersions</c>) or when it names this Revit year.</summary>
    public static bool Supports(CatalogueEntry entry, int year) =>
        entry.HostVersions is not { Length: > 0 } listed || listed.Contains(year);

    /// <summary>Whether Revit is open.</summary>
    public static bool RevitRunning()
    {
        var found = System.Diagnostics.Process.GetProcessesByName("Revit");
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }

    /// <summary>The installed version per Revit year. The key is the year, the value the recorded version
    /// ("0" when nothing was recorded).</summary>
    public static SortedDictionary<int, string> Found(CatalogueEntry entry)
    {
        var result = new SortedDictionary<int, string>();
        if (!Directory.Exists(AddinsFolder)) return result;
        foreach (var yearFolder in Directory.GetDirectories(AddinsFolder))
        {
            string name = Path.GetFileName(yearFolder);
            if (!int.TryParse(name, out int year)) continue;
            // A year counts as installed only when its .addin manifest exists; a leftover folder
            // alone does not.
            if (!File.Exists(Path.Combine(yearFolder, entry.Id + ".addin"))) continue;
            string version = Path.Combine(yearFolder, entry.Id, VersionFile);
            result[year] = File.Exists(version) ? File.ReadAllText(version).Trim() : "0";
        }
        return result;
    }

    /// <summary>The newest installed version across the years the add-in is present in, <c>null</c> when it
    /// is not installed anywhere.</summary>
    public static InstalledApp? Find(CatalogueEntry entry)
    {
        var found = Found(entry);
        if (found.Count == 0) return null;
        // Keeps the higher of each pair, for example "1.2" and "1.10" give whichever
        // AppState.IsNewer ranks newer.
        string version = found.Values.Aggregate((a, b) => AppState.IsNewer(a, b) ? b : a);
        return new InstalledApp(version, null, false, null, null);
    }

    /// <summary>Copies the downloaded package into Revit's add-ins folder.</summary>
    /// <param name="years">The year folders this release is written to; another year's copy is never
    /// touched.</param>
    /// <remarks>The zip is unpacked beside the add-ins folder first and only then moved across, one year
    /// folder at a time with the old copy removed first, so a package that does not unpack leaves the
    /// installed copies untouched.</remarks>
    public static void Install(CatalogueEntry entry, string version, string zip, IReadOnlyCollection<int> years)
    {
        Directory.CreateDirectory(AddinsFolder);
        // Staging inside the add-ins folder keeps it on the same volume, so the later
        // Directory.Move is a rename.
        var staging = Path.Combine(AddinsFolder, ".synofen-" + Guid.NewGuid().ToString("N"));
        try
        {
            try { ZipFile.ExtractToDirectory(zip, staging); }
            catch (InvalidDataException)
            {
                throw new InstallException("The download of " + entry.Name + " is not an add-in file. Nothing was added.");
            }

            // Every requested year is checked before any is touched, so a package missing one year
            // changes nothing.
            foreach (int year in years)
            {
                if (!File.Exists(Path.Combine(staging, $"{year}", entry.Id + ".addin"))
                    || !Directory.Exists(Path.Combine(staging, $"{year}", entry.Id)))
                    throw new InstallException($"The download of {entry.Name} has nothing for Revit {year}. Nothing was added.");
            }
            foreach (int year in years)
            {
                string yearFolder = Path.Combine(AddinsFolder, $"{year}");
                Directory.CreateDirectory(yearFolder);
                // The old copy must go first because Directory.Move fails when the target exists.
                Delete(yearFolder, entry);
                Directory.Move(Path.Combine(staging, $"{year}", entry.Id), Path.Combine(yearFolder, entry.Id));
                File.Move(Path.Combine(staging, $"{year}", entry.Id + ".addin"),
                    Path.Combine(yearFolder, entry.Id + ".addin"));
                // The version is written after the move, so Found reads it as this year's
                // installed version.
                File.WriteAllText(Path.Combine(yearFolder, entry.Id, VersionFile), version);
            }
            Log.Write($"{entry.Name} {version}: added to Revit {string.Join(", ", years)}");
            // Records every installed year, not only those just written.
            RecordIntegrity(entry);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>Removes the add-in and its folder from every year it is installed in, and forgets its
    /// integrity record.</summary>
    public static void Remove(CatalogueEntry entry)
    {
        // Only years with a manifest are found, so a folder left without its manifest stays.
        foreach (int year in Found(entry).Keys) Delete(Path.Combine(AddinsFolder, $"{year}"), entry);
        Log.Write(entry.Name + ": removed from Revit");
        Integrity.Forget(entry.Id);
    }

    private static void RecordIntegrity(CatalogueEntry entry)
    {
        var installed = Find(entry);
        if (installed == null) return;
        var years = Found(entry).Keys.ToArray();
        Integrity.Record(entry.Id, installed.Version,
            years.Select(y => Path.Combine(AddinsFolder, $"{y}", entry.Id)),
            years.Select(y => Path.Combine(AddinsFolder, $"{y}", entry.Id + ".addin")));
    }

    private static void Delete(string yearFolder, CatalogueEntry entry)
    {
        string manifest = Path.Combine(yearFolder, entry.Id + ".addin");
        string folder = Path.Combine(yearFolder, entry.Id);
        if (File.Exists(manifest)) File.Delete(manifest);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
