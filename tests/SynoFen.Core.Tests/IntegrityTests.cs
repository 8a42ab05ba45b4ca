/*
 * Tests Integrity: Record notes the code files of an install under an id and version, and Changed
 * compares them on disk with that record by a quick check. FullCheck re-reads contents, so it
 * catches changes that the quick check misses.
 */
namespace SynoFen.Core.Tests;

public class IntegrityTests
{
    [Fact]
    public void A_changed_a_removed_and_a_new_code_file_are_reported()
    {
        using var data = new TempData();
        var root = data.Folder("app");
        foreach (var name in new[] { "App.exe", "Core.dll", "Old.dll", "readme.txt" })
            File.WriteAllText(Path.Combine(root, name), name);
        Integrity.Record("site-survey", "1.2.0", [root]);
        // Versions compare by number, so a record of 1.2.0 answers for 1.2.
        Assert.Empty(Integrity.Changed("site-survey", "1.2")!);

        File.WriteAllText(Path.Combine(root, "Core.dll"), "filed down");
        File.Delete(Path.Combine(root, "Old.dll"));
        File.WriteAllText(Path.Combine(root, "New.dll"), "new");
        // A new .txt is not a code file, so it goes unreported, unlike New.dll.
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not code");

        // Changed lists changed, new and removed files alike, as full paths in name order.
        Assert.Equal(new[] { "Core.dll", "New.dll", "Old.dll" }.Select(n => Path.Combine(root, n)),
            Integrity.Changed("site-survey", "1.2.0"));
        // A record of another version says nothing about this one.
        Assert.Null(Integrity.Changed("site-survey", "1.3.0"));
    }

    [Fact]
    public void A_file_changed_with_its_size_and_time_restored_is_found_by_the_full_check()
    {
        using var data = new TempData();
        var root = data.Folder("app");
        var dll = Path.Combine(root, "Core.dll");
        File.WriteAllText(dll, "genuine");
        Integrity.Record("site-survey", "1.0.0", [root]);
        var time = File.GetLastWriteTimeUtc(dll);

        File.WriteAllText(dll, "tamper!");
        File.SetLastWriteTimeUtc(dll, time);
        // The size and time are the same, so the quick check reports nothing.
        Assert.Empty(Integrity.Changed("site-survey", "1.0.0")!);

        // FullCheck reads the contents again and keeps what differs, so Changed now reports the
        // dll.
        Integrity.FullCheck();
        Assert.Equal([dll], Integrity.Changed("site-survey", "1.0.0"));
    }
}
