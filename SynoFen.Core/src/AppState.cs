namespace SynoFen.Core;

/// <summary>
/// What a card shows for one catalogue entry. Computed here, not in the window, so the card logic can be pinned by a unit test.
/// </summary>
public sealed record CardState(CardAction Action, string ActionText, bool ActionEnabled, bool CanOpen, string StateLine, string Note, bool UpdateWaiting);

public static class AppState
{
    public static CardState For(AppListing listing, InstalledApp installed, bool running, bool online)
    {
        var release = listing.Release;
        // Empty when there is no release. A release without a Released value still names its
        // version ("… published").
        var published = release is not null && !string.IsNullOrEmpty(release.Released)
            ? release.Version + " released " + release.Released
            : release is not null ? release.Version + " published" : "";

        // Install is offered only while online and when there is a release to fetch. Otherwise the
        // button stays disabled but the card still shows.
        if (installed is null)
        {
            var state = release is null ? "Not installed" : "Not installed · " + published;
            return new(CardAction.Install, "Install", online && release is not null, false, state, listing.Problem, false);
        }

        // Only a strictly newer release counts. An unparseable version on either side means no
        // update is offered, so the card falls back to Open.
        var newer = release is not null && IsNewer(release.Version, installed.Version);
        if (!newer || release is null)
            return new(CardAction.Open, "Open", true, true,
                release is null ? installed.Version + " installed" : installed.Version + " installed · up to date", listing.Problem, false);

        var ready = installed.Version + " installed · " + published;
        // Entries marked CloseForUpdate may update while running, because the launcher closes them
        // first. Other running entries keep Open, but UpdateWaiting stays true.
        if (running && listing.Entry.CloseForUpdate)
            return new(CardAction.Update, "Update to " + release.Version, online, true, ready,
                "Running – SynoFen closes " + listing.Entry.Name + " before it updates it.", true);
        if (running)
            return new(CardAction.Open, "Open", true, true, ready, "Running – close " + listing.Entry.Name + " to update it.", true);

        return new(CardAction.Update, "Update to " + release.Version, online, true, ready, null, true);
    }

    /// <summary>
    /// A card whose own files are not what we installed to put there becomes a Repair card. Applied after <see cref="For"/> because whether
    /// the files are intact is a fact about the PC, not about the releases – and <see cref="For"/> stays a pure function of four values,
    /// where a test can pin it.
    /// </summary>
    public static CardState WithIntegrity(CardState state, string[] changed, AppListing listing, bool online)
    {
        // A null or empty list leaves the card exactly as For produced it.
        if (changed is not { Length: > 0 })
            return state;

        // Singular and plural wording, e.g. 1 gives "1 program file was", 3 gives "3 program files
        // were".
        var howMany = changed.Length == 1 ? "1 program file was" : $"{changed.Length} program files were";
        return state with
        {
            Action = CardAction.Repair,
            ActionText = "Repair",
            ActionEnabled = online && listing.Release is not null,
            Note = $"{howMany} changed on this PC since SynoFen installed it. Repair puts the genuine files back."
        };
    }

    /// <summary>
    /// A version that fails to parse on either side is never newer. This keeps a malformed
    /// catalogue value from forcing an update.
    /// </summary>
    public static bool IsNewer(string published, string installed)
    {
        return System.Version.TryParse(published, out var p) && System.Version.TryParse(installed, out var i) && Normal(p) > Normal(i);
    }

    /// <summary>
    /// System.Version reports missing parts as -1, so "1.2" would sort below "1.2.0". Clamping to 0
    /// makes them equal.
    /// </summary>
    static System.Version Normal(System.Version v)
        => new(Math.Max(v.Major, 0), Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
