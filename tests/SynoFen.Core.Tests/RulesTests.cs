/*
 * Tests the pure rules behind the app's cards and lists. AppState picks a card's action, texts and
 * flags from a listing, the installed app, whether it runs and whether the PC is online. AppList
 * filters and searches, and Announce picks the versions not yet announced and words them. The
 * password rule, badges, licence chips and settings follow, and the licensing tests point local
 * application data at a temporary folder through environment variables, restored on Dispose.
 */
namespace SynoFen.Core.Tests;

/// <summary>The pure rules the cards, the lists, the balloons and the forms rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// An installed 1.1 with every other detail null or false, used as the older install in several
    /// tests.
    /// </summary>
    private static readonly InstalledApp V11 = new("1.1", null, false, null, null);

    [Fact]
    public void A_card_offers_install_open_update_or_waits_for_a_running_app()
    {
        var entry = Sample.Entry(Kinds.Desktop);
        var listing = Sample.Listing(entry, "1.2.0");

        // Not installed: Install is offered, and the state line gives the release's version and
        // date.
        var notHere = AppState.For(listing, null!, false, online: true);
        Assert.Equal((CardAction.Install, true, "Not installed · 1.2.0 released 2026-12-01"),
            (notHere.Action, notHere.ActionEnabled, notHere.StateLine));
        // Offline, the same card's action is disabled.
        Assert.False(AppState.For(listing, null!, false, online: false).ActionEnabled);

        // An installed 1.2 counts as up to date with a 1.2.0 release, since versions compare by
        // number.
        var upToDate = AppState.For(listing, new InstalledApp("1.2", null, false, null, null), false, true);
        Assert.Equal((CardAction.Open, false, "1.2 installed · up to date"), (upToDate.Action, upToDate.UpdateWaiting, upToDate.StateLine));

        // 1.1 against 1.2.0 offers Update, labelled with the release's version.
        var update = AppState.For(listing, V11, false, true);
        Assert.Equal((CardAction.Update, "Update to 1.2.0", true, true), (update.Action, update.ActionText, update.ActionEnabled, update.UpdateWaiting));

        // While the app runs, the card keeps Open and only notes the waiting update, naming the
        // app.
        var running = AppState.For(listing, V11, running: true, true);
        Assert.Equal((CardAction.Open, true, "Running – close Beam Check to update it."), (running.Action, running.UpdateWaiting, running.Note));

        // An entry with CloseForUpdate offers Update even while the app runs.
        var closes = AppState.For(listing with { Entry = entry with { CloseForUpdate = true } }, V11, running: true, true);
        Assert.Equal(CardAction.Update, closes.Action);
    }

    [Fact]
    public void Changed_files_turn_a_card_into_Repair_which_needs_the_website()
    {
        var listing = Sample.Listing(Sample.Entry(Kinds.Desktop), "1.1");
        var state = AppState.For(listing, V11, false, true);

        // With no changed files, WithIntegrity returns the very same state object.
        Assert.Same(state, AppState.WithIntegrity(state, [], listing, true));
        // Any changed files make the action Repair, and the note counts them, here 2.
        var repair = AppState.WithIntegrity(state, ["a.dll", "b.dll"], listing, online: true);
        Assert.Equal((CardAction.Repair, true), (repair.Action, repair.ActionEnabled));
        Assert.StartsWith("2 program files were changed", repair.Note);
        // Repair needs the website, so it is disabled offline.
        Assert.False(AppState.WithIntegrity(state, ["a.dll"], listing, online: false).ActionEnabled);
    }

    [Fact]
    public void Versions_compare_by_number_and_a_bad_one_is_never_newer()
    {
        // 1.10 is newer than 1.9 because the parts compare as numbers, not as text.
        Assert.True(AppState.IsNewer("1.10", "1.9"));
        // A missing last part counts as zero, so neither 1.2 nor 1.2.0 is newer than the other.
        Assert.False(AppState.IsNewer("1.2", "1.2.0"));
        Assert.False(AppState.IsNewer("1.2.0", "1.2"));
        // A version that does not parse, like 2.0-beta, is never newer.
        Assert.False(AppState.IsNewer("2.0-beta", "1.0"));
    }

    [Fact]
    public void The_list_filters_by_what_is_installed_and_searches_name_and_description()
    {
        var entry = Sample.Entry(Kinds.Desktop);
        var listing = Sample.Listing(entry, "1.2.0");
        var waiting = AppState.For(listing, V11, false, true);

        // The Installed filter refuses an entry with no installed app.
        Assert.False(AppList.Matches(entry, null, waiting, AppFilter.Installed, null));
        // The search text is trimmed and matched ignoring case, and steel is found in the sample's
        // description.
        Assert.True(AppList.Matches(entry, V11, waiting, AppFilter.Updates, "  STEEL "));
        // The Updates filter needs UpdateWaiting, so a state with it cleared does not match.
        Assert.False(AppList.Matches(entry, V11, AppState.For(listing, V11, true, true) with { UpdateWaiting = false }, AppFilter.Updates, null));
        // timber is in neither the name nor the description.
        Assert.False(AppList.Matches(entry, V11, waiting, AppFilter.All, "timber"));
        // A null description does not stop the search; beam matches the name.
        Assert.True(AppList.Matches(entry with { Description = null! }, null, waiting, AppFilter.NotInstalled, "beam"));
    }

    [Fact]
    public void A_new_version_is_announced_once_and_several_in_one_sentence()
    {
        var announced = new Dictionary<string, string> { ["a"] = "1.0" };
        // a was announced at 1.0, so only b is due.
        var due = Announce.Due([("a", "Alpha", "1.0"), ("b", "Beta", "2.0")], announced);

        Assert.Equal([("b", "Beta", "2.0")], due);
        // Due also writes what it returns into the dictionary, so asking again for b at 2.0 gives
        // nothing.
        Assert.Empty(Announce.Due([("b", "Beta", "2.0")], announced));
        Assert.Equal("Beta 2.0 is published.", Announce.Sentence(due));
        // Several due items make one sentence with their count and each name and version.
        Assert.Equal("2 updates are published: Alpha 1.1, Beta 2.1.",
            Announce.Sentence(Announce.Due([("a", "Alpha", "1.1"), ("b", "Beta", "2.1")], announced)));
        // Nothing due gives null, not an empty sentence.
        Assert.Null(Announce.Sentence([]));
    }

    [Fact]
    public void The_password_rule_reports_the_first_thing_wrong()
    {
        // Problems are checked in order, length first (8 to 64), so short is refused before the
        // mismatch is seen.
        Assert.Equal("The password needs 8 to 64 characters.", PasswordRule.Problem("short", "other", "a@b.c"));
        // A tab counts as a space at the start.
        Assert.Equal("The password cannot start or end with a space.", PasswordRule.Problem("\tlong enough", "\tlong enough", "a@b.c"));
        // The comparison with the e-mail trims it and ignores case.
        Assert.Equal("The password cannot be your e-mail.", PasswordRule.Problem("Eng@Office.test", "Eng@Office.test", " eng@office.test "));
        // The two entries must match exactly, case included.
        Assert.Equal("The two passwords are not the same.", PasswordRule.Problem("long enough", "long enougH", "a@b.c"));
        Assert.Null(PasswordRule.Problem("long enough", "long enough", "a@b.c"));
    }

    [Fact]
    public void A_badge_says_where_a_product_is_at_home()
    {
        // The kind is matched ignoring case, and the years are sorted into a range from lowest to
        // highest.
        Assert.Equal("Revit 2023 – 2025", Kinds.Badge(Sample.Entry("AddIn") with { HostVersions = [2025, 2023, 2024] }));
        Assert.Equal("Revit 2024", Kinds.Badge(Sample.Entry(Kinds.Addin) with { HostVersions = [2024] }));
        // An add-in without host versions has no badge.
        Assert.Null(Kinds.Badge(Sample.Entry(Kinds.Addin)));
        // Each name of WorksWith is capitalised whatever its case, and the names are joined with a
        // middle dot.
        Assert.Equal("Claude · ChatGPT · Other", Kinds.Badge(Sample.Entry(Kinds.Skill) with { WorksWith = ["claude", "CHATGPT", "Other"] }));
        Assert.Equal("By SynoFen", Kinds.Badge(Sample.Entry(Kinds.Web) with { Yours = true }));
        Assert.Equal("Recommended", Kinds.Badge(Sample.Entry(Kinds.Web)));
        Assert.Equal("Claude plugin", Kinds.Badge(Sample.Entry(Kinds.Plugin)));
        // An unknown kind gets no badge.
        Assert.Null(Kinds.Badge(Sample.Entry("unknown")));
    }
}

/// <summary>What a card says of its licence. The licence files go to a temporary local application data folder.</summary>
public class LicensingTests : IDisposable
{
    private readonly TempData _data = new();
    /// <summary>
    /// Both variables are saved, so Dispose can put them back for the tests that follow.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    private readonly CatalogueEntry _beam;

    public LicensingTests()
    {
        var share = _data.Folder("share");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", share);   // where .NET finds local application data here
        // LOCALAPPDATA is set too, so that the %LOCALAPPDATA% in the licence file path below leads
        // into the same temporary folder.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", share);
        _beam = Sample.Entry(Kinds.Desktop, productId: "beam", licenceFile: "%LOCALAPPDATA%/Beam/licence.dat");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", _local);
        _data.Dispose();
    }

    /// <summary>
    /// Builds a licence for beam, by default paid, active, on 1 of 2 PCs and not held on this PC.
    /// </summary>
    private static Licence Held(string product = "beam", string kind = "paid", string state = "active", int used = 1, int allowed = 2,
        bool here = false, int? daysLeft = null) =>
        new("L1", product, "Beam", "BEA-1111", kind, state, used, allowed, here, daysLeft, null);

    /// <summary>
    /// A list of licences with no trial offers and an empty third list.
    /// </summary>
    private static LicenceList List(params Licence[] licences) => new(licences, [], []);

    [Fact]
    public void Without_a_product_an_account_or_a_licence_the_card_says_what_to_do()
    {
        // An entry with no product id needs no licence, whatever the list holds.
        Assert.Equal("Beam Check needs no licence.", Licensing.For(Sample.Entry(Kinds.Desktop), List(), true).Sentence);
        // Signed out with no list: no chip, and buying is offered but entering a key is not.
        var signedOut = Licensing.For(_beam, null!, signedIn: false);
        Assert.Equal((null, true, false), (signedOut.Chip, signedOut.CanBuy, signedOut.CanEnterKey));

        var offers = new LicenceList([], [new TrialOffer("all", "Everything", 14), new TrialOffer("beam", "Beam", 30)], []);
        // The beam offer is chosen over the all-products one, so the chip gives its 30 days.
        var trial = Licensing.For(_beam, offers, true);
        Assert.Equal(("Trial available · 30 days", true, "beam"), (trial.Chip, trial.CanTrial, trial.TrialProductId));
        Assert.Equal(("Not licensed", false), (Licensing.For(_beam, List(), true).Chip, Licensing.For(_beam, List(), true).CanTrial));
    }

    [Fact]
    public void A_licence_held_here_is_told_apart_by_its_file_state_and_kind()
    {
        var here = Held(here: true);
        // Held here but with no lease file on disk: a warning, activation is offered again, and
        // ToRewrite lists the licence for writing.
        var missing = Licensing.For(_beam, List(here), true);
        Assert.Equal((ChipKind.Warning, true), (missing.Kind, missing.CanActivate));
        Assert.Equal([here], Licensing.ToRewrite(List(here), [_beam]));

        // Writing the lease file turns the same licence into Licensed with its PC count, and
        // ToRewrite no longer lists it.
        var file = LeaseFile.For(_beam)!;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "lease");
        var licensed = Licensing.For(_beam, List(here), true);
        Assert.Equal(("Licensed · 1 of 2 PCs", ChipKind.Success, true), (licensed.Chip, licensed.Kind, licensed.CanRelease));
        Assert.Empty(Licensing.ToRewrite(List(here), [_beam]));

        // A trial shows its days left, in the singular for one.
        Assert.Equal("Trial · 1 day left", Licensing.For(_beam, List(Held(kind: "trial", here: true, daysLeft: 1)), true).Chip);
        Assert.Equal(ChipKind.Danger, Licensing.For(_beam, List(Held(state: "expired", here: true)), true).Kind);
    }

    [Fact]
    public void A_licence_used_elsewhere_is_offered_here_while_a_PC_is_free()
    {
        // A licence for all products covers beam, and with 1 of 2 PCs used elsewhere, activating
        // here is offered.
        var free = Licensing.For(_beam, List(Held(product: Licensing.All)), true);
        Assert.Equal(("Licensed · not on this PC", true), (free.Chip, free.CanActivate));

        // With 2 of 2 PCs in use, activation is not offered.
        var full = Licensing.For(_beam, List(Held(used: 2)), true);
        Assert.Equal(("Licensed · all PCs in use", false), (full.Chip, full.CanActivate));
        // Only licences held here, active, and of a product in the list are written again.
        Assert.Empty(Licensing.ToRewrite(List(Held(), Held(state: "expired", here: true)), [_beam]));
    }
}

public class SettingsTests
{
    [Fact]
    public void Settings_are_kept_between_runs_and_an_unreadable_file_gives_the_defaults()
    {
        using var data = new TempData();
        // Load then Save writes to AppSettings.FilePath, and a second Load reads back each change.
        var settings = AppSettings.Load();
        settings.HiddenApps.Add("beam-check");
        settings.Announced["beam-check"] = "1.2.0";
        settings.DarkTheme = false;
        settings.Save();

        var again = AppSettings.Load();
        Assert.Equal(["beam-check"], again.HiddenApps);
        Assert.Equal("1.2.0", again.Announced["beam-check"]);
        Assert.False(again.DarkTheme);

        // A file that is not JSON makes Load return the defaults, where DarkTheme is true, rather
        // than throw.
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        Assert.True(AppSettings.Load().DarkTheme);
    }
}
