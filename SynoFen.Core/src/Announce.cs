namespace SynoFen.Core;

/// <summary>What the tray balloon asks to be spoken, and when.</summary>
/// <remarks>Pure logic. One change gets a sentence of its own; two or more gather into a
/// single sentence, so a scheduled check that finds five updates says so once, instead of
/// five notifications one after another.</remarks>
public static class Announce
{
    /// <summary>The changes to speak now, marking them so they are not spoken twice.</summary>
    public static List<(string Id, string Name, string Version)> Due(
        IEnumerable<(string Id, string Name, string Version)> waiting,
        IDictionary<string, string> announced)
    {
        // A change is due when its id was never announced or was announced at another version.
        var due = waiting.Where(w => !announced.TryGetValue(w.Id, out var v) || v != w.Version).ToList();
        // This changes the caller's dictionary, so a second call with the same input returns an
        // empty list.
        foreach (var d in due) announced[d.Id] = d.Version;
        return due;
    }

    /// <summary>What to say about these changes.</summary>
    public static string? Sentence(IReadOnlyList<(string Id, string Name, string Version)> due) => due.Count switch
    {
        0 => null,
        1 => due[0].Name + " " + due[0].Version + " is published.",
        _ => $"{due.Count} updates are published: {string.Join(", ", due.Select(d => d.Name + " " + d.Version))}.",
    };
}
