using System.Text.RegularExpressions;

namespace SynoFen.Core;

/// <summary>
/// A Claude plugin, which is not an application that can be started the
/// way every other catalogue entry is.
///
/// <para>
/// With a <c>repo</c> in its catalogue entry, the plugin is installed from
/// its marketplace with the commands <see cref="Commands"/> lists.
/// </para>
/// <para>
/// Without one, the download is the plugin's installation file, saved into
/// <see cref="SaveFolder"/>.
/// </para>
/// </summary>
public static partial class Plugins
{
  /// <summary>
  /// The plugin's version as noted the last time SynoFen installed it, or
  /// <c>null</c> if it never did. The note is SynoFen's own, in its data folder.
  /// </summary>
  public static InstalledApp? Find(CatalogueEntry entry)
  {
    try
    {
      var note = NoteOf(entry.Id);
      // An empty or white-space note counts the same as no note.
      var version = File.Exists(note) ? File.ReadAllText(note).Trim() : "";
      return version.Length > 0 ? new InstalledApp(version, null, false, null, null) : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
  }

  private static string NoteOf(string id) =>
    Path.Combine(Config.DataFolder, "plugins", id + ".txt");

  /// <summary>Notes that this version is installed, where <see cref="Find"/> looks it up later.</summary>
  public static void Note(CatalogueEntry entry, string version)
  {
    try
    {
      // The note folder is created on first use; saving the note must not depend on an earlier
      // install.
      Directory.CreateDirectory(Path.GetDirectoryName(NoteOf(entry.Id))!);
      File.WriteAllText(NoteOf(entry.Id), version);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // The install stands; only the note is missing.
      Log.Write(entry.Id + ": the plugin's version was not noted (" + ex.Message + ")");
    }
  }

  /// <summary>Forgets the note, so the next check says the plugin is not installed.</summary>
  public static void Forget(CatalogueEntry entry)
  {
    try { File.Delete(NoteOf(entry.Id)); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    Log.Write(entry.Name + ": forgotten on this PC (remove the plugin itself in Claude)");
  }

  /// <summary>Where a downloaded installation file is kept, by default <see cref="Config.DownloadsFolder"/>.</summary>
  public static string SaveFolder { get; set; } = Config.DownloadsFolder;

  /// <summary>
  /// Whether a value is a GitHub owner and repository as the catalogue has
  /// to spell it (<c>owner/repo</c>), so the commands below are built from a
  /// format known to be safe to type as they are.
  /// </summary>
  public static bool IsRepo(string? repo) => repo is not null && RepoPattern().IsMatch(repo);

  /// <summary>
  /// The owner must start with a letter or digit and may hold only letters, digits and hyphens; the
  /// repository part allows dots and underscores too, and nothing allows spaces or extra slashes.
  /// </summary>
  [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9-]*/[A-Za-z0-9._-]+$")]
  private static partial Regex RepoPattern();

  /// <summary>
  /// The two lines that install a catalogue entry with a repository - the
  /// marketplace first, then the plugin from it - or <c>null</c> without one.
  /// </summary>
  public static string[]? Commands(CatalogueEntry entry)
  {
    // An invalid repository gives null, as if there were none.
    if (entry.Repo is not { } repo || !IsRepo(repo)) return null;
    return new[]
    {
      "/plugin marketplace add " + repo,
      "/plugin install " + entry.Id + "@" + repo[(repo.IndexOf('/') + 1)..],
    };
  }

  /// <summary>
  /// Saves the downloaded file as <c>{id}-{version}.plugin</c> in
  /// <see cref="SaveFolder"/>, overwriting a file of the same name.
  ///
  /// Refuses a zip that does not hold <c>.claude-plugin/plugin.json</c>,
  /// the file every Claude plugin has.
  /// </summary>
  public static string Save(CatalogueEntry entry, string version, string zip)
  {
    try
    {
      using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
      // Entry names in a zip are compared exactly, including the forward slash and case.
      if (archive.GetEntry(".claude-plugin/plugin.json") == null)
        throw new InstallException("The download of " + entry.Name + " is not a Claude plugin file. Nothing was saved.");
    }
    catch (InvalidDataException)
    {
      // A file that is not a zip at all gets the same message as a zip without the plugin file.
      throw new InstallException("The download of " + entry.Name + " is not a Claude plugin file. Nothing was saved.");
    }

    Directory.CreateDirectory(SaveFolder);
    // The version becomes part of the file name unchanged, so it has to be valid in a file name.
    var path = Path.Combine(SaveFolder, entry.Id + "-" + version + ".plugin");
    File.Copy(zip, path, overwrite: true);
    // The note is written only after the copy succeeds, so a failed copy never marks the plugin
    // installed.
    Note(entry, version);
    Log.Write($"{entry.Name} {version}: plugin file saved as {path}");
    return path;
  }
}
