using System.Collections.Concurrent;

namespace SynoFen.Core;

/// <summary>
/// SynoFen records, the moment it installs a product, the code files it
/// put on disk - their size, their time and a hash of their content.
///
/// That small record is the difference between <i>this PC is running the
/// code of an older product than the one on screen</i> (something an
/// update repairs) and <i>this PC is running code that was changed after
/// it was installed</i> (something it must not paper over).
/// </summary>
public static class Integrity
{
  /// <summary>Where the records live.</summary>
  public static string Folder => Path.Combine(Config.DataFolder, "integrity");

  /// <summary>
  /// The id becomes a file name as it stands, so two products whose ids differ only in letter case
  /// share one record on a case-insensitive file system.
  /// </summary>
  private static string FileOf(string id) => Path.Combine(Folder, id + ".json");

  /// <summary>
  /// What counts as code, both when recording and when the check goes
  /// looking for new files. A script is code here too.
  /// </summary>
  private static readonly HashSet<string> CodeExtensions = new(StringComparer.OrdinalIgnoreCase)
  {
    ".exe", ".dll", ".addin", ".ps1", ".psm1", ".cmd", ".bat", ".vbs", ".js",
  };

  /// <summary>
  /// Records the installed code, hashed in full - a tampered file re-written
  /// with its timestamp restored is the case this exists for.
  /// <para>
  /// <paramref name="roots"/> are directories whose every code file is
  /// counted; <paramref name="files"/> are single files counted whether or
  /// not their directory is.
  /// </para>
  /// </summary>
  public static void Record(
    string id,
    string version,
    IEnumerable<string> roots,
    IEnumerable<string>? files = null)
  {
    try
    {
      // A root that does not exist yet is dropped from the record, so files that later appear
      // there are never reported as new.
      var kept = roots.Where(Directory.Exists).ToArray();
      // Distinct, ignoring case, keeps a file listed both under a root and in files from being
      // marked and hashed twice.
      var found = kept
        .SelectMany(CodeFilesIn)
        .Concat((files ?? Array.Empty<string>()).Where(File.Exists))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Select(Mark)
        .ToArray();

      // Hashing runs inside Mark while the array is built, so an unreadable file fails the whole
      // recording before anything is written.
      Store.Write(FileOf(id), new InstallMark(version, kept, found));

      // A result of an earlier full pass is now out of date.
      FullResults.TryRemove(id, out _);

      // Zero is a valid count: a product with no code files still gets a record, and later new
      // code in its roots is reported.
      Log.Write($"{id} {version}: {found.Length} code file(s) recorded");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Without a record the check has nothing to compare with.
      Forget(id);
      Log.Write(id + ": the code files could not be recorded (" + ex.Message + ")");
    }
  }

  /// <summary>Forgets the record - done when the product is removed, since there is nothing left to compare with.</summary>
  public static void Forget(string id)
  {
    try { File.Delete(FileOf(id)); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    FullResults.TryRemove(id, out _);
  }

  /// <summary>The record of an installed product, or <c>null</c> when there is none.</summary>
  public static InstallMark? Read(string id) => Store.Read<InstallMark>(FileOf(id));

  /// <summary>
  /// What differs from the record of an installed <i>version</i>: the
  /// recorded files, plus any code file that has appeared in the recorded
  /// folders since.
  ///
  /// <para>
  /// <b>null</b> when there is no record, or the record is of a different
  /// product version and so says nothing about this one.
  /// </para>
  /// <para>Reads SynoFen's own record only; it changes no file on disk.</para>
  /// </summary>
  public static string[]? Changed(string id, string installedVersion)
  {
    var mark = Read(id);
    // Versions that parse as equal count as the same even when spelled differently, so "1.2" and
    // "1.2.0" share a record when AppState.IsNewer finds neither newer.
    if (mark is null || !SameVersion(mark.Version, installedVersion)) return null;

    // The last full pass's answer is added, and the quick comparison is
    // still run, so a file changed since that pass is reported too.
    var had = FullResults.TryGetValue(id, out var part) ? part : Array.Empty<string>();
    try
    {
      // Compare is lazy; its IOException is raised only here while enumerating, which is why the
      // try encloses the whole query.
      return Compare(mark, full: false)
        .Concat(had)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToArray();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // When the quick pass fails, the last full pass is still reported, rather than reporting no
      // change.
      return had;
    }
  }

  /// <summary>
  /// Re-checks every recorded product: hashes every recorded file, and
  /// looks for code files that are in the folders but not in the record.
  /// <para>
  /// Hashing is what costs - this is the operation the quick check exists
  /// to avoid.
  /// </para>
  /// </summary>
  public static void FullCheck()
  {
    if (!Directory.Exists(Folder)) return;

    // Each file name without ".json" is taken back as the product id, the reverse of FileOf.
    foreach (var file in Directory.GetFiles(Folder, "*.json"))
    {
      var id = Path.GetFileNameWithoutExtension(file);
      // Taken before the record is read: recording removes it, and then this pass stores nothing.
      var before = FullResults.GetOrAdd(id, Array.Empty<string>());
      var mark = Store.Read<InstallMark>(file);
      // A record that cannot be read is skipped and leaves any earlier full result for that id in
      // place.
      if (mark is null) continue;

      try
      {
        var changed = Compare(mark, full: true).ToArray();
        // An empty array is stored too, so a clean pass clears what an earlier pass found; a
        // record replaced during the comparison keeps its cleared result.
        if (FullResults.TryUpdate(id, changed, before) && changed.Length > 0)
          Log.Write($"{id}: {changed.Length} file(s) changed since SynoFen installed it: " +
            string.Join(", ", changed.Take(5).Select(Path.GetFileName)));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        // Unreadable is not changed.
        Log.Write(id + ": the program files could not be checked (" + ex.Message + ")");
      }
    }
  }

  /// <summary>
  /// The files that no longer match their mark, then the files that
  /// match nothing in it: every code file in a recorded folder that is
  /// not among them.
  /// <para>
  /// <paramref name="full"/>: also hashes each one, catching a file that was
  /// changed <i>and</i> had its size and timestamp restored.
  /// </para>
  /// </summary>
  private static IEnumerable<string> Compare(InstallMark mark, bool full)
  {
    // Paths are compared ignoring case, matching the Distinct used when recording; a file found
    // under a different casing is not reported as new.
    var known = new HashSet<string>(mark.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

    foreach (var expected in mark.Files)
    {
      var file = new FileInfo(expected.Path);
      if (!file.Exists) { yield return expected.Path; continue; }
      // Ticks are compared exactly, so copying a file back with a rounded timestamp counts as a
      // change even with the same content.
      if (file.Length != expected.Size || file.LastWriteTimeUtc.Ticks != expected.Time)
      {
        yield return expected.Path; continue;
      }

      // The hash is only computed when size and time match; a mismatch is already reported and
      // needs no hash.
      if (full)
      {
        var hash = Sha256OrNull(expected.Path);
        // A file that cannot be read while hashing gives null and is not reported, so a locked
        // file is never taken as a change.
        if (hash is not null && !hash.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
          yield return expected.Path;
      }
    }

    foreach (var root in mark.Roots.Where(Directory.Exists))
      foreach (var path in CodeFilesIn(root).Where(p => !known.Contains(p)))
        yield return path;
  }

  private static IEnumerable<string> CodeFilesIn(string root)
  {
    // Inaccessible subfolders are skipped silently, so code in them is neither recorded nor
    // reported as new.
    var all = Directory.EnumerateFiles(root, "*", new EnumerationOptions
    {
      RecurseSubdirectories = true,
      IgnoreInaccessible = true,
    });
    return all.Where(p => CodeExtensions.Contains(Path.GetExtension(p)));
  }

  private static string? Sha256OrNull(string path)
  {
    try { return Signing.Sha256Hex(path); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
  }

  private static FileMark Mark(string path)
  {
    var info = new FileInfo(path);
    return new FileMark(path, info.Length, info.LastWriteTimeUtc.Ticks, Signing.Sha256Hex(path));
  }

  /// <summary>
  /// Exact string equality is tried first, so a version that does not parse can still match itself.
  /// </summary>
  private static bool SameVersion(string a, string b) =>
    a == b || (Version.TryParse(a, out _) && Version.TryParse(b, out _) &&
      !AppState.IsNewer(a, b) && !AppState.IsNewer(b, a));

  /// <summary>Full results of the last background pass, for the quick check.</summary>
  private static readonly ConcurrentDictionary<string, string[]> FullResults = new();
}

/// <summary>
/// What SynoFen put on disk for a product.
/// Version: the version installed.
/// Roots: the folders it put files in, checked for code it did not.
/// Files: the code it put there.
/// </summary>
public sealed record InstallMark(string Version, string[] Roots, FileMark[] Files);

/// <summary>One recorded code file: its path, size, last write time (UTC ticks) and SHA-256.</summary>
public sealed record FileMark(string Path, long Size, long Time, string Sha256);
