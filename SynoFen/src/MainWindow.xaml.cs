/*
 * Runs the main window of a desktop catalogue client. It fetches a signed application catalogue
 * and turns each listing into a card in one observable collection, which several filtered views
 * share. From those cards it installs, updates, repairs and removes desktop programs, add-ins, AI
 * plugins, skills and web links. A check can start from the timer, the tray or a button: it
 * fetches and caches the snapshot, rebuilds the cards, then loads icons, runs automatic updates
 * and sends notifications, while the _checking and _busy fields keep checks and installs from
 * overlapping. The account methods sign in, read licences and write missing licence files again,
 * and every card's licence state is read again whenever the account or its licences change. Page
 * changes go through ShowPage, which keeps the sidebar radio buttons in step with the visible page
 * under the _showing guard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using WpfMessageBox = System.Windows.MessageBox;
using WpfStyle = System.Windows.Style;
using SynoFen.Core;

namespace SynoFen;

/// <summary>SynoFen — all tools for engineers in one window.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One HttpClient is shared by the catalogue, installer, account client and icon cache, so
    /// every request goes through the same connection pool.
    /// </summary>
    private readonly HttpClient _http = Net.NewClient();
    private readonly AppSettings _settings;
    private readonly CatalogueClient _catalogue;
    private readonly Installer _installer;
    /// <summary>
    /// The single list of cards: every list, table and count on the window is a view over this
    /// collection, so adding or removing a card here updates all of them.
    /// </summary>
    private readonly ObservableCollection<AppCard> _cards = new();
    /// <summary>
    /// AppsList and AppsTable are bound to _cards itself, and WPF then shows them through this
    /// default view, so its filter and sort apply to both the card and the table layout.
    /// </summary>
    private readonly ICollectionView _view;
    /// <summary>
    /// The Updates page gets its own ListCollectionView, so its filter and name sort do not disturb
    /// the filter of the category tab.
    /// </summary>
    private readonly ListCollectionView _updatesView;
    /// <summary>
    /// The welcome page's two lists also have views of their own over the same cards, each with a
    /// separate filter.
    /// </summary>
    private readonly ListCollectionView _homeNew;
    private readonly ListCollectionView _homeWeb;
    /// <summary>
    /// The count text of each category tile on the welcome page, keyed by kind; the constructor
    /// fills it and ShowHome writes the numbers.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _homeCounts = new();

    /// <summary>The category shown on the page: "desktop", "addin", "plugin", "skill" or "web".</summary>
    private string _kind = Kinds.Desktop;
    /// <summary>
    /// The periodic check: it is started in Loaded only when CheckEvery4Hours is set, and
    /// CheckEvery_Changed starts or stops it later.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(4) };
    /// <summary>
    /// Cleared by a failed check and set again by a successful one; each card's Refresh receives
    /// it, and CheckAsync only loads icons and runs automatic updates while it is true.
    /// </summary>
    private bool _online = true;
    /// <summary>
    /// Ids of licences whose files have already been written again during this run; HashSet.Add
    /// returns false for an id already present, so each licence is attempted at most once per run,
    /// whether or not the attempt succeeded.
    /// </summary>
    private readonly HashSet<string> _rewritten = [];
    private bool _showing;                   // guards navigation while code changes the checks
    private readonly Tray _tray;
    private readonly AccountClient _account;
    private LicenceList? _licences;          // what the signed-in account owns, on this PC
    /// <summary>
    /// The last catalogue known: null until the cache is read in Loaded or a check succeeds, and
    /// every "checked at" time on the window comes from its CheckedAt.
    /// </summary>
    private Snapshot? _snapshot;
    /// <summary>
    /// Newest release of the program itself, read by CheckSelfAsync; null when it could not be
    /// read.
    /// </summary>
    private ReleaseInfo? _selfRelease;
    /// <summary>
    /// Set by Later to keep the self-update banner hidden; it lives only in memory, so the banner
    /// can return at the next start, and CheckSelf_Click clears it.
    /// </summary>
    private bool _laterChosen;
    /// <summary>
    /// _checking stops a second check from starting while one runs; _quitting lets Closing through
    /// instead of hiding the window to the tray.
    /// </summary>
    private bool _checking, _quitting;
    private int _busy;                       // installs / removals in progress

    /// <summary>
    /// Order matters here: the named controls exist only after InitializeComponent, the views must
    /// exist before their lists are bound, and the network work waits for Loaded.
    /// </summary>
    public MainWindow(AppSettings settings)
    {
        // Some handlers, such as Sort_Changed and View_Checked, can fire while the XAML is being
        // built and before _view is assigned; that is why they test _view or _settings for null.
        InitializeComponent();
        _settings = settings;
        // The tray gets three callbacks: show the window, start a check, and quit for good.
        _tray = new Tray(ShowFromTray, async () => await CheckAsync(), Quit)
        {
            Kept = settings.TrayIcon
        };
        // The catalogue client verifies the catalogue against this public key; a list that does
        // not verify arrives in CheckAsync as NotGenuineException.
        _catalogue = new CatalogueClient(_http, Config.PublicKeyPem);
        _installer = new Installer(_http, Config.DownloadFolder);
        // Downloads left in the download folder by earlier runs are removed before anything new is
        // fetched.
        _installer.CleanDownloads();             // leftovers of closed runs
        _account = new AccountClient(_http, Config.LicenceBase);
        RegRuleText.Text = PasswordRule.Text;

        // The three tabs are filtered now versions of the same list.
        _view = CollectionViewSource.GetDefaultView(_cards);
        // The lambda reads _kind, the filter chips and the search text each time it runs, so
        // changing any of them followed by _view.Refresh shows another selection without building
        // a new filter.
        _view.Filter = o => o is AppCard a
            && !settings.HiddenApps.Contains(a.Id)
            && a.Kind == _kind
            && AppList.Matches(a.Listing.Entry, a.Installed, a.State, CurrentFilter(), SearchBox.Text);
        // Sorting is set before the lists are bound, so the first display is already in order.
        ApplySort();
        AppsList.ItemsSource = _cards;
        AppsTable.ItemsSource = _cards;
        (settings.TableView ? TableViewButton : CardsViewButton).IsChecked = true;
        (settings.TableView ? AppearanceTable : AppearanceCards).IsChecked = true;
        ShowView();
        // A card stays on the Updates page while it is busy and installed, so it does not vanish
        // halfway through an update when its UpdateWaiting state changes.
        _updatesView = new ListCollectionView(_cards)
        {
            Filter = o => o is AppCard a
                && !settings.HiddenApps.Contains(a.Id)
                && (a.State.UpdateWaiting || (a.IsBusy && a.IsInstalled))
        };
        _updatesView.SortDescriptions.Add(new SortDescription(nameof(AppCard.Name), ListSortDirection.Ascending));
        UpdatesList.ItemsSource = _updatesView;

        // The welcome page: new this month, and ours.
        _homeNew = new ListCollectionView(_cards)
        {
            Filter = o => o is AppCard a && !a.IsWeb && !settings.HiddenApps.Contains(a.Id)
                && DateTime.TryParse(a.Listing.Release?.Released, out var day)
                && day >= DateTime.Today.AddDays(-31)
        };
        // Only web cards marked as the publisher's own appear in this second list.
        _homeWeb = new ListCollectionView(_cards)
        {
            Filter = o => o is AppCard a && a.IsWeb && a.IsYours && !settings.HiddenApps.Contains(a.Id)
        };
        HomeNewList.ItemsSource = _homeNew;
        HomeWebList.ItemsSource = _homeWeb;
        // Builds one clickable tile per category: a count, a title and the category's line from
        // KindLines, inside a card-styled border.
        foreach (var kind in Kinds.All)
        {
            var count = new TextBlock { Text = "0", Style = (WpfStyle)FindResource("TextTitle") };
            count.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var stack = new StackPanel();
            stack.Children.Add(count);
            stack.Children.Add(new TextBlock { Text = Kinds.Title(kind), Style = (WpfStyle)FindResource("TextSection") });
            stack.Children.Add(new TextBlock { Text = KindLines[kind], Style = (WpfStyle)FindResource("TextCaption"), TextWrapping = TextWrapping.Wrap });
            var tile = new Button
            {
                Style = (WpfStyle)FindResource("GhostButton"),
                Height = double.NaN, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, kind == Kinds.Web ? 0 : 12, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Content = new Border { Style = (WpfStyle)FindResource("Card"), Child = stack },
            };
            // Each tile gets an automation id and name, so UI automation can find it.
            AutomationProperties.SetAutomationId(tile, $"Home_{kind}");
            AutomationProperties.SetName(tile, Kinds.Title(kind));
            // Clicking a tile checks the category's sidebar radio button, so navigation takes the
            // same path as a sidebar click through Nav_Checked.
            tile.Click += (_, _) => NavOf(kind).IsChecked = true;
            HomeKinds.Children.Add(tile);
            _homeCounts[kind] = count;
        }
        // The settings controls below take their values from the saved settings; each _Changed
        // handler returns early while IsLoaded is false, so these assignments are not written back
        // as user changes.
        SidebarVersionText.Text = "Version " + Config.Version;
        AboutVersionText.Text = "Version " + Config.Version;
        CatalogueText.Text = Config.CatalogueUrl.ToString();
        DataText.Text = Config.DataFolder;
        CheckEveryBox.IsChecked = settings.CheckEvery4Hours;
        NotifyBox.IsChecked = settings.Notify;
        AutoUpdateBox.IsChecked = settings.AutoUpdateClosed;
        TrayBox.IsChecked = settings.TrayIcon;
        // The start-with-Windows box reflects what Windows has registered, not a saved setting.
        StartWithWindowsBox.IsChecked = Startup.IsOn();
        ShowHiddenCount();
        ShowTheme();

        // Each timer tick runs a full check; CheckAsync returns at once while a check or an
        // install is running, so a tick during that time is skipped rather than queued.
        _timer.Tick += async (_, _) => await CheckAsync();
        Loaded += async (_, _) =>
        {
            // The cached snapshot fills the cards straight away, before any network call.
            _snapshot = SnapshotCache.Load();      // what the last check found
            Rebuild();
            // The account is resumed before the first check, so licences are known when the cards
            // build their buttons.
            await StartAccountAsync();             // keeps a signed-in account signed in
            if (!_settings.CheckEvery4Hours)
            {
                Status("Automatic checks are off. Select Check now to look for applications.");
                return;
            }
            _timer.Start();
            // The three-second pause comes before the check, so the check does not start until the
            // window has had time to show.
            await Task.Delay(TimeSpan.FromSeconds(3));   // the window appears first
            await CheckAsync();
        };
        Closing += (_, e) =>                       // X keeps the tray icon unless closed for good
        {
            // With the tray option on and no Quit in progress, closing only hides the window; Quit
            // sets _quitting first, so its Close goes through.
            if (!_quitting && _settings.TrayIcon) { e.Cancel = true; Hide(); }
        };
        // Once the window is really closed, the timer stops and the tray icon is disposed.
        Closed += (_, _) => { _timer.Stop(); _tray.Dispose(); };
    }

    /// <summary>
    /// Restores the window from the tray: shown, restored if it was minimised, and brought to the
    /// front.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The one way to end the program while the tray option is on, because it sets the flag that
    /// the Closing handler checks.
    /// </summary>
    private void Quit()
    {
        _quitting = true;
        Close();
    }

    // --- The check ----------------------------------------------------------

    private async Task CheckAsync()
    {
        // A check never overlaps another check or an install or removal, because both can change
        // the same cards.
        if (_checking || _busy > 0) return;
        _checking = true;
        // Disables Check now and Update all for the duration of the check.
        UpdateButtons();
        Status("Checking for applications…");
        try
        {
            // A copy someone has filed down refuses to update itself.
            await Task.Run(Integrity.FullCheck);
            // Fetches and verifies the catalogue; the cache is saved only after this succeeds, so
            // a failed check never overwrites the last good list.
            _snapshot = await _catalogue.FetchAsync(Config.CatalogueUrl);
            _online = true;
            SnapshotCache.Save(_snapshot);
            Banner.Visibility = Visibility.Collapsed;
            Log.Write($"checked: {_snapshot.Apps.Length} application(s)");
            // Needs the new snapshot, because Entries() sends the catalogue to the licence
            // service.
            await RewriteMissingLeasesAsync();
            await CheckSelfAsync();
        }
        catch (NotGenuineException ex)
        {
            // Nothing is shown and nothing is installed: a list that is not
            // signed with the update key cannot say what to install.
            Log.Write(ex.Message);
            _online = false;
            // Keeps the in-memory snapshot if there is one, and otherwise falls back to the cache,
            // so the cards still show the last known list.
            _snapshot ??= SnapshotCache.Load();
            // The message depends on whether a public key is configured at all: without one no
            // list can be verified, and with one the list simply failed verification.
            ShowBanner(string.IsNullOrEmpty(Config.PublicKeyPem)
                ? "This copy of SynoFen has no update key yet, so it cannot trust the "
                    + "application list. Nothing was changed."
                : "The application list on the website is not genuine, so SynoFen did "
                    + "not use it. Nothing was changed.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Log.Write($"check failed: {ex.Message}");
            _online = false;
            _snapshot ??= SnapshotCache.Load();      // what the last check found, unchanged
            ShowBanner(_snapshot is null
                ? "The website could not be reached. Check the internet connection, "
                    + "then select Check now."
                : $"The website could not be reached – showing what was known at " +
                  $"{_snapshot.CheckedAt:yyyy-MM-dd HH:mm}.");
        }
        finally
        {
            _checking = false;
            // Runs whether the check succeeded or failed, so the cards always reflect the current
            // snapshot and the _online state.
            var waiting = Rebuild();
            // waiting is the number of shown cards with an update waiting, from Rebuild; when it
            // is 0 the line says whether SynoFen itself has a newer version.
            Status(_online
                ? (waiting <= 0
                    ? (_selfRelease is { } newer && AppState.IsNewer(newer.Version, Config.Version)
                        ? $"Checked at {DateTime.Now:HH:mm} · a new SynoFen is ready to install."
                        : $"Checked at {DateTime.Now:HH:mm} · everything up to date.")
                    : $"Checked at {DateTime.Now:HH:mm} · {Count(waiting, "update")} waiting.")
                : $"Checked at {DateTime.Now:HH:mm} · the website was not reached.");
        }

        // These run after the finally block has cleared _checking, and only when the catalogue was
        // reached.
        if (_online)
        {
            await LoadIconsAsync();
            await AfterCheckAsync();    // automatic updates and announcements
        }
    }

    /// <summary>The picture on each card, saved on this PC so the next start does not fetch it again.</summary>
    private async Task LoadIconsAsync()
    {
        // Takes a copy of the list first, because cards can be added or removed during the awaits;
        // the icons are fetched one after another.
        foreach (var card in _cards.ToList())
        {
            var path = await IconCache.GetAsync(_http, card.Listing.Entry);
            card.SetIcon(path);
        }
    }

    /// <summary>
    /// Closed applications may be updated without asking, and every new version is
    /// announced once. Running applications are always only waiting – SynoFen never
    /// closes an application under its user.
    /// </summary>
    private async Task AfterCheckAsync()
    {
        // Collects "Name version" lines for the notification about automatic updates.
        var updated = new List<string>();
        if (_settings.AutoUpdateClosed)
        {
            // Only visible cards whose action is an enabled Update are taken; hidden applications
            // are never updated automatically.
            var ready = _cards
                .Where(c => !_settings.HiddenApps.Contains(c.Id) && c.State.Action == CardAction.Update && c.State.ActionEnabled)
                .ToList();
            foreach (var card in ready)
            {
                // With askToClose false, InstallAsync returns false for a running application, so
                // running applications are left as they are and stay waiting.
                if (await InstallAsync(card, askToClose: false))
                {
                    updated.Add($"{card.Name} {card.Installed?.Version}");
                    // Records the installed version as announced, so the update just made is not
                    // also announced as new.
                    _settings.Announced[card.Id] = card.Installed?.Version ?? "";
                }
            }
        }
        // Announce.Due compares each waiting card's published version with the versions in
        // Announced and returns the ones due for an announcement.
        var fresh = Announce.Due(_cards
            .Where(c => !_settings.HiddenApps.Contains(c.Id) && c.State.UpdateWaiting && c.Listing.Release is not null)
            .Select(c => (c.Id, c.Name, c.Listing.Release!.Version)),
            _settings.Announced);
        // Saved even when notifications are off, so the announced versions and automatic updates
        // are remembered either way.
        _settings.Save();
        if (!_settings.Notify) return;
        if (updated.Count > 0)
        {
            _tray.Notify($"SynoFen updated {Count(updated.Count, "application")}",
                string.Join(", ", updated) + ".");
        }
        if (Announce.Sentence(fresh) is { } note)
        {
            _tray.Notify("New version published", note + " Open SynoFen to update.");
        }
    }

    /// <summary>Cards follow the catalogue on every check; a running app is never removed from the list.</summary>
    private int Rebuild()
    {
        // With no snapshot the list is empty, so every idle card is removed.
        var listings = _snapshot?.Apps ?? [];
        // A card whose listing has gone from the catalogue is removed, unless an install or
        // removal is running on it.
        foreach (var card in _cards.Where(c => !c.IsBusy && listings.All(l => l.Entry.Id != c.Id)).ToList())
            _cards.Remove(card);

        foreach (var listing in listings)
        {
            var card = _cards.FirstOrDefault(c => c.Id == listing.Entry.Id);
            // New listings get a new card; existing cards are matched by id and keep their place
            // in the collection.
            if (card is null) _cards.Add(card = new AppCard(listing));
            // A busy card is not refreshed, because its state belongs to the install or removal
            // running on it.
            if (!card.IsBusy) card.Refresh(listing, _online);
            // What the signed-in account owns — before any action button is built.
            card.SetLicence(Licensing.For(listing.Entry, _licences, _account.SignedIn));
            // Saved on this PC, so the picture appears before the download finishes.
            card.SetIcon(IconCache.Cached(listing.Entry));
        }

        // Hidden applications are left out of every count and summary below.
        var shown = _cards.Where(c => !_settings.HiddenApps.Contains(c.Id)).ToList();
        var updates = shown.Count(c => c.State.UpdateWaiting);
        ShowKindSummary();
        ShowHome(shown, updates);

        // Only enabled updates without a note count towards Update all.
        var all = shown.Count(c => c.State.ActionEnabled && c.State.Action == CardAction.Update && c.State.Note is null);
        UpdateAllButton.Content = UpdatesAllButton.Content = $"Update all ({all})";
        // The Applications page shows Update all only for two or more updates, while the Updates
        // page shows it from one; for example, a single update appears only on the Updates page.
        UpdateAllButton.Visibility = all > 1 ? Visibility.Visible : Visibility.Collapsed;
        UpdatesAllButton.Visibility = all > 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdatesBadgeText.Text = updates.ToString();
        UpdatesBadge.Visibility = updates > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The words follow the count: 0 gives "Everything is up to date", 1 gives "1 application
        // has", and 4 gives "4 applications have".
        UpdatesSummaryText.Text = _snapshot is null
            ? "Looking for updates…"
            : updates == 0
                ? $"Everything is up to date · checked at {_snapshot.CheckedAt:HH:mm}"
                : $"{(updates == 1 ? "1 application has" : $"{updates} applications have")} a newer version · checked at {_snapshot.CheckedAt:HH:mm}";
        // The view is refreshed before IsEmpty is read, so the empty message matches the new list.
        _updatesView.Refresh();
        UpdatesEmpty.Visibility = _updatesView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        UpdatesEmptyText.Text = _settings.CheckEvery4Hours
            ? "SynoFen looks again every 4 hours, and whenever you select Check now."
            : "SynoFen looks again when you select Check now.";
        // Without a snapshot the footer uses the built-in links.
        ShowLinks(_snapshot?.Links ?? SiteLinks.Default);

        _view.Refresh();
        ShowEmptyState(shown.Count);
        ShowHiddenCount();
        UpdateButtons();
        // The number of visible cards with an update waiting, which CheckAsync uses for its status
        // line.
        return updates;
    }

    /// <summary>Each tab gets its own number of tools and its own words.</summary>
    private void ShowKindSummary()
    {
        // The numbers cover only the open category: inTab holds all of its cards and shown leaves
        // out the hidden ones.
        var inTab = _cards.Where(c => c.Kind == _kind).ToList();
        var shown = inTab.Where(c => !_settings.HiddenApps.Contains(c.Id)).ToList();
        var installed = shown.Count(c => c.IsInstalled);
        var waiting = shown.Count(c => c.State.UpdateWaiting);
        var hidden = inTab.Count - shown.Count;
        // Web links are not installed, so their tab shows only a count; other tabs show, for
        // example, "5 applications · 3 on this PC · 1 update".
        var counts = _kind == Kinds.Web
            ? Count(shown.Count, "website")
            : $"{Count(shown.Count, Noun(_kind))} · {installed} on this PC · {Count(waiting, "update")}";
        SummaryText.Text = _snapshot is null
            ? "Looking for tools…"
            : counts + (hidden > 0 ? $" · {hidden} hidden" : "") + $" · checked at {_snapshot.CheckedAt:HH:mm}";
        // The filter chips show the same numbers, and Not installed is the shown count minus the
        // installed count.
        FilterAll.Content = $"All · {shown.Count}";
        FilterInstalled.Content = $"Installed · {installed}";
        FilterUpdates.Content = $"Updates · {waiting}";
        FilterNotInstalled.Content = $"Not installed · {shown.Count - installed}";
    }

    /// <summary>
    /// Any kind not listed, the desktop kind included, is called an application.
    /// </summary>
    private static string Noun(string kind) => kind switch
    {
        Kinds.Addin => "add-in",
        Kinds.Plugin => "plugin",
        Kinds.Skill => "skill",
        Kinds.Web => "website",
        _ => "application",
    };

    /// <summary>The open page: the time of day, what is new, what can be updated, and ours first.</summary>
    private void ShowHome(List<AppCard> shown, int updates)
    {
        // Each category's count goes to both its welcome tile and its sidebar button.
        foreach (var kind in Kinds.All)
        {
            var count = shown.Count(c => c.Kind == kind);
            _homeCounts[kind].Text = count.ToString();
            // The sidebar button's content is expected to be a Grid whose second child is the
            // count text.
            var tab = NavOf(kind).Content as Grid;
            ((TextBlock)tab!.Children[1]).Text = count.ToString();
        }

        // Hours 0 to 11 give Good morning, 12 to 17 Good afternoon, and 18 or later Good evening.
        var hour = DateTime.Now.Hour;
        // The first word of the account name is used; a missing or blank name leaves the greeting
        // without a name.
        var firstName = _account.Account?.Name?.Split(' ',
            StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        HomeTitle.Text = (hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening")
            + (firstName.Length > 0 ? $", {firstName}" : "");
        HomeSummary.Text = _snapshot is null
            ? "Looking for tools…"
            : $"{Count(shown.Count, "tool")} for engineers · checked at {_snapshot.CheckedAt:HH:mm}";
        HomeUpdatesPanel.Visibility = updates > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Names at most three waiting applications in alphabetical order; for example, four
        // updates give "4 updates ready: A, B, C…", and up to three end with a full stop.
        HomeUpdatesText.Text = Count(updates, "update") + " ready: "
            + string.Join(", ", shown.Where(c => c.State.UpdateWaiting).Select(c => c.Name)
                .Order().Take(3)) + (updates > 3 ? "…" : ".");
        // Both welcome lists are refreshed here, and each panel is hidden when its list is empty.
        _homeNew.Refresh();
        _homeWeb.Refresh();
        HomeNewPanel.Visibility = _homeNew.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        HomeWebPanel.Visibility = _homeWeb.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HomeUpdates_Click(object sender, RoutedEventArgs e)
        => UpdatesNav.IsChecked = true;

    /// <summary>
    /// Maps a category to its sidebar radio button, with the desktop button for any other value.
    /// </summary>
    private RadioButton NavOf(string kind) => kind switch
    {
        Kinds.Addin => AddinsNav,
        Kinds.Plugin => PluginsNav,
        Kinds.Skill => SkillsNav,
        Kinds.Web => WebNav,
        _ => DesktopNav,
    };

    /// <summary>Opens the tab of a category: its title, its filters, its own list.</summary>
    private void ShowKind(string kind)
    {
        // _kind must be set before the refresh, because the filter of _view and the summary both
        // read it.
        _kind = kind;
        var title = Kinds.Title(kind);
        KindTitle.Text = title;
        BackButton.Content = "← " + title;
        SearchHint.Text = "Search " + title;
        AutomationProperties.SetName(SearchBox, "Search " + title);
        // The web tab has no filter chips, so All is forced; otherwise a chip chosen on another
        // tab would go on filtering the web list unseen.
        FilterChips.Visibility = kind == Kinds.Web ? Visibility.Collapsed : Visibility.Visible;
        if (kind == Kinds.Web) FilterAll.IsChecked = true;
        ShowKindSummary();
        RefreshList();
    }

    private void ShowEmptyState(int shownCount)
    {
        // The empty panel follows the filtered view, not the total number of cards.
        var empty = _view.IsEmpty;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The skill and plugin tabs get their own nouns; other categories use their lower-case
        // title.
        var noun = _kind == Kinds.Skill ? "AI skills"
            : _kind == Kinds.Plugin ? "AI plugins" : Kinds.Title(_kind).ToLowerInvariant();
        // Before any snapshot exists, the empty panel explains that the list is still being read.
        if (_snapshot is null)
        {
            EmptyTitle.Text = "Looking for tools";
            EmptyText.Text = "SynoFen reads the list from the website a few seconds after it opens.";
            return;
        }
        // There are three cases: visible cards exist but none match the search or chip, all cards
        // of the category are hidden, or the category has no cards at all.
        EmptyTitle.Text = _cards.Any(c => c.Kind == _kind && !_settings.HiddenApps.Contains(c.Id))
            ? $"No {noun} match"
            : _cards.Any(c => c.Kind == _kind)
                ? $"Every one of the {noun} is hidden"
                : $"No {noun} are published yet";
        EmptyText.Text = _cards.Any(c => c.Kind == _kind && !_settings.HiddenApps.Contains(c.Id))
            ? "Change the search or choose All."
            : (_cards.Any(c => c.Kind == _kind)
                ? "Show them again in Settings."
                : "They appear here as soon as they are published. Select Check now to look again.");
    }

    // --- Applications tab ---------------------------------------------------

    private async void CheckNow_Click(object sender, RoutedEventArgs e) => await CheckAsync();

    /// <summary>The three top tabs are this filter plus the search box.</summary>
    private AppFilter CurrentFilter() => FilterInstalled.IsChecked == true ? AppFilter.Installed
        : FilterUpdates.IsChecked == true ? AppFilter.Updates
        : FilterNotInstalled.IsChecked == true ? AppFilter.NotInstalled : AppFilter.All;

    /// <summary>
    /// The search hint is an overlay shown only while the box is empty.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshList();
    }

    private void Filter_Checked(object sender, RoutedEventArgs e) => RefreshList();

    private void Sort_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can arrive during InitializeComponent, before the view exists.
        if (_view is null) return;
        ApplySort();
    }

    private void ApplySort()
    {
        _view.SortDescriptions.Clear();
        // The second sort option puts the newest release first with the name as a tie-break; the
        // other options sort by name alone.
        if (SortBox.SelectedIndex == 1)
            _view.SortDescriptions.Add(new SortDescription(nameof(AppCard.ReleasedSort), ListSortDirection.Descending));
        _view.SortDescriptions.Add(new SortDescription(nameof(AppCard.Name), ListSortDirection.Ascending));
    }

    private void View_Checked(object sender, RoutedEventArgs e)
    {
        // The view is null while the window is still being built.
        if (_view is null) return;
        _settings.TableView = TableViewButton.IsChecked == true;
        _settings.Save();
        (_settings.TableView ? AppearanceTable : AppearanceCards).IsChecked = true;
        ShowView();
    }

    private void Theme_Click(object sender, RoutedEventArgs e) => SetTheme(!Theme.IsDark);

    /// <summary>
    /// Called when the theme radio buttons on the Settings page change.
    /// </summary>
    private void ThemeChoice_Checked(object sender, RoutedEventArgs e)
    {
        if (_settings is null) return;       // arrives while the window is being built
        SetTheme(ThemeDark.IsChecked == true);
    }

    private void SetTheme(bool dark)
    {
        // The theme is applied and saved only when it changes, so a radio button re-checked by
        // ShowTheme does not save or report again.
        if (Theme.IsDark != dark)
        {
            Theme.Apply(dark);
            _settings.DarkTheme = dark;
            _settings.Save();
            Status(dark ? "The dark theme is on." : "The light theme is on.");
        }
        // Always runs, so the button text and the radio buttons match the theme in use.
        ShowTheme();
    }

    private void ShowTheme()
    {
        // Checking a radio button here can call ThemeChoice_Checked, which reaches SetTheme with
        // the same value and changes nothing.
        ThemeButton.Content = Theme.IsDark ? "Light theme" : "Dark theme";
        (Theme.IsDark ? ThemeDark : ThemeLight).IsChecked = true;
    }

    private void Appearance_Checked(object sender, RoutedEventArgs e)
    {
        if (_view is null) return;
        (AppearanceTable.IsChecked == true ? TableViewButton : CardsViewButton).IsChecked = true;
    }

    private void ShowView()
    {
        // Exactly one of the two layouts is visible, according to the saved setting.
        CardsView.Visibility = _settings.TableView ? Visibility.Collapsed : Visibility.Visible;
        TableView.Visibility = _settings.TableView ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshList()
    {
        // Skipped while the window is still being built and _view does not exist yet.
        if (_view is null) return;
        _view.Refresh();
        // Re-applies the filter and updates the empty message after a search, filter or tab
        // change.
        ShowEmptyState(_cards.Count(c => !_settings.HiddenApps.Contains(c.Id)));
    }

    /// <summary>
    /// Handles the main button of every card.
    /// </summary>
    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        // Chooses the route by kind in this order: plugin, skill, add-in, and otherwise a normal
        // installation.
        if (card.IsPlugin) await PluginToClaudeAsync(card);
        else if (card.IsSkill) await SkillToClaudeAsync(card);
        else if (card.IsAddin) await AddinToRevitAsync(card);
        else await InstallAsync(card);
    }

    /// <summary>Sets the card up in the Revit versions the engineer chooses.</summary>
    private async Task AddinToRevitAsync(AppCard card)
    {
        // Updates and repairs skip the version chooser, and InstallAsync installs into the
        // versions where the add-in is already found.
        if (card.State.UpdateWaiting || card.State.Action == CardAction.Repair)
        {
            await InstallAsync(card);            // the update path handles repair and update
            return;
        }
        var entry = card.Listing.Entry;
        // Maps each Revit year where the add-in is found to the version installed there.
        var found = Addins.Found(entry);
        // Each year gets one of three rows: already added (enabled but not pre-selected),
        // supported (pre-selected), or not supported (disabled); for example, a year that already
        // has 1.2 reads "Already added · 1.2".
        var rows = Addins.RevitYears().Select(y => found.TryGetValue(y, out var installedVersion)
            ? (Year: y, Note: "Already added · " + installedVersion, Selected: false, Enabled: true)
            : Addins.Supports(entry, y)
                ? (Year: y, Note: "On this PC", Selected: true, Enabled: true)
                : (Year: y, Note: "Not supported by " + card.Name, Selected: false, Enabled: false)).ToArray();
        var chosen = ChoiceDialog.AskMany(this, $"Add {card.Name} to Revit",
            "Choose the Revit versions that get it.",
            rows.Select(r => ($"Revit {r.Year}", r.Note, r.Enabled, r.Selected)).ToArray(), "Add");
        // A cancelled dialog or an empty choice does nothing.
        if (chosen is not { Length: > 0 }) return;
        // The dialog returns row indexes, which map back to years in the same order as rows.
        var years = chosen.Select(i => rows[i].Year).ToArray();
        // The callback runs after the download with the zip path; its returned sentence becomes
        // the status line, and InstallAsync deletes the zip afterwards.
        await InstallAsync(card, use: zip =>
        {
            var version = card.Listing.Release!.Version;   // the release InstallAsync just downloaded
            Addins.Install(entry, version, zip, years);
            return $"{card.Name} {version} is added to Revit {string.Join(", ", years)}. " +
                "Start Revit (or start it again) to use it.";
        });
    }

    /// <summary>Registers a skill in Claude Code, or saves the package for the Claude app, which imports a file.</summary>
    private async Task SkillToClaudeAsync(AppCard card)
    {
        // An installed skill already lives in Claude Code, so the plain update path is used.
        if (card.IsInstalled) { await InstallAsync(card); return; }       // already in Claude Code
        var where = ChoiceDialog.Ask(this, $"Add {card.Name} to Claude", "Where do you use Claude?",
            [("Claude Code", $"SynoFen puts the skill in your skills folder ({Skills.Folder}) and " +
                "keeps it up to date. Nothing else to do."),
            ("Claude app or claude.ai", "SynoFen saves the skill file in your Downloads folder. " +
                "Then, once, in Claude: Settings → Capabilities → Skills → Upload skill, and choose the file.")],
            "Add");
        // Choice 0 installs into Claude Code and choice 1 saves the file; any other result, such
        // as a cancelled dialog, does nothing.
        if (where == 0) await InstallAsync(card);
        else if (where == 1) await InstallAsync(card, use: zip =>
        {
            // The .zip itself is ready to import: no extra files, no folder structure of its own.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(folder);
            // The file is named after the card id and replaces an earlier copy of the same name.
            var saved = Path.Combine(folder, card.Id + ".zip");
            // The copy is made here because InstallAsync deletes the downloaded zip once this
            // callback returns.
            File.Copy(zip, saved, overwrite: true);
            // Opens Explorer with the saved file selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{saved}\"") { UseShellExecute = true })?.Dispose();
            return $"{card.Name} is saved as {saved}. In Claude: Settings → Capabilities → Skills → Upload skill, and choose it.";
        });
    }

    /// <summary>
    /// Adds a plugin to Claude: the plugin file is saved for the Claude app, or Claude
    /// Code installs it from the plugin's own GitHub repository with commands that
    /// are copied one at a time.
    /// </summary>
    private async Task PluginToClaudeAsync(AppCard card)
    {
        // Nothing happens without a published release.
        if (card.Listing.Release is not { } release) return;
        var entry = card.Listing.Entry;
        // Commands can be null, and then only the app option is offered, so index 1 exists only
        // when there are commands.
        var commands = Plugins.Commands(entry);
        var app = ("Claude app", "SynoFen saves the plugin file in your Downloads folder " +
            $"({Plugins.SaveFolder}). Then, in Claude, add it as a plugin file.");
        var where = ChoiceDialog.Ask(this, $"Add {card.Name} to Claude", "Where do you use Claude?",
            commands is null ? [app]
                : [app, ("Claude Code", "Claude Code installs the plugin from GitHub " +
                    $"({entry.Repo}) with two commands. SynoFen copies them for you, one at a time.")],
            "Add");
        if (where == 0) await InstallAsync(card, use: zip =>
        {
            // The released plugin package itself: put it where the app expects, then show it.
            var saved = Plugins.Save(entry, release.Version, zip);
            // Explorer is opened only when the save folder is the Downloads folder.
            if (Plugins.SaveFolder == Config.DownloadsFolder)
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{saved}\"")
                    { UseShellExecute = true })?.Dispose();
            }
            return $"{card.Name} {release.Version} is saved as {saved}. " +
                "In Claude, add it as a plugin file.";
        });
        else if (where == 1 && commands is not null)
        {
            // Each command is put on the clipboard before its dialog; for two commands the dialogs
            // read "Step 1 of 2 … Next" and then "Step 2 of 2 … Done".
            for (var step = 0; step < commands.Length; step++)
            {
                Clipboard.SetText(commands[step]);
                if (!ConfirmDialog.Ask(this, $"Step {step + 1} of {commands.Length}: paste it into Claude Code",
                    $"This command is copied:\n\n{commands[step]}\n\nPaste it into Claude Code and press Enter. " +
                    (step + 1 < commands.Length ? "When it has finished, select Next." : "When it has finished, select Done."),
                    step + 1 < commands.Length ? "Next" : "Done"))
                {
                    // Stopping at any step returns before Plugins.Note, so the plugin is not
                    // recorded as added.
                    Status(card.Name + " was not added: the steps were stopped.");
                    return;
                }
            }
            // Records the added version on this PC, because no installer ran for this path.
            Plugins.Note(entry, release.Version);
            Log.Write($"{card.Name} {release.Version}: the Claude Code commands were copied ({entry.Repo})");
            Status($"{card.Name} {release.Version} is added to Claude Code. It installs its next " +
                "versions from GitHub.");
            // InstallAsync is not used on this path, so the cards and the open page are refreshed
            // here.
            Rebuild();
            RefreshPage();
        }
    }

    /// <summary>GPT skills live on ChatGPT: the page opens, or the instructions are copied.</summary>
    private async void Gpt_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        // The GPT address is used only when it passes the https check; otherwise only copying is
        // offered.
        var gpt = Kinds.IsHttps(card.Listing.Entry.GptUrl) ? card.Listing.Entry.GptUrl : null;
        var copy = ("Copy the instructions", "Paste them at the start of a ChatGPT chat, or into a Project's instructions.");
        // With an address, index 0 opens it and index 1 copies; without one, copying is the only
        // choice and has index 0.
        var where = ChoiceDialog.Ask(this, $"Use {card.Name} in ChatGPT",
            "ChatGPT keeps skills on its own website, so this one is used there.",
            gpt is null ? [copy] : [($"Open {card.Name} in ChatGPT", "It opens in your browser. It needs a ChatGPT account."), copy],
            "Continue");
        if (where < 0) return;
        // That is why opening also needs gpt to be set: without an address, choice 0 falls through
        // to copying the instructions.
        if (gpt is not null && where == 0)
        {
            Process.Start(new ProcessStartInfo(gpt) { UseShellExecute = true })?.Dispose();
            Log.Write($"{card.Name}: opened in ChatGPT ({gpt})");
            Status($"{card.Name} opens in ChatGPT, in your browser.");
            return;
        }
        // The package is downloaded, and Skills.Instructions builds the text from it before the
        // zip is deleted.
        await InstallAsync(card, use: zip =>
        {
            Clipboard.SetText(Skills.Instructions(card.Listing.Entry, zip));
            return $"The instructions of {card.Name} are copied. Paste them at the start of a ChatGPT chat, " +
                   "or into a Project's instructions.";
        });
    }

    private async void UpdateAll_Click(object sender, RoutedEventArgs e)
    {
        // Every visible card whose action is Update is tried, one after another.
        var ready = _cards.Where(c => !_settings.HiddenApps.Contains(c.Id) && c.State.Action == CardAction.Update).ToList();
        var done = 0;
        foreach (var card in ready)
            if (await InstallAsync(card, askToClose: false)) done++;
        // Counted after the installs, when each install's Rebuild has already refreshed the
        // states.
        var waiting = _cards.Count(c => !_settings.HiddenApps.Contains(c.Id) && c.State.UpdateWaiting);
        // For example, three updates with one application running give "2 applications updated; 1
        // still waiting – …" in the danger colour.
        Status(waiting == 0
            ? $"{Count(done, "application")} updated."
            : $"{Count(done, "application")} updated; {waiting} still waiting – close them, then update again.",
            danger: waiting > 0);
    }

    /// <remarks>
    /// <paramref name="use"/> does what the install is for, once the file is ready:
    /// putting an AI skill into Claude Code, or saving it for the chat app to import.
    /// </remarks>
    private async Task<bool> InstallAsync(AppCard card, bool askToClose = true,
        Func<string, string>? use = null)
    {
        // Returns true only when the package was installed or handed to use; every early exit
        // returns false.
        if (card.Listing.Release is not { } release) return false;
        // An SynoFen plugin is never a .msi: it is saved for, or sent to, the app it lives in.
        if (card.IsPlugin && use is null) return false;
        // Reads the installed state again, because it may have changed since the last check.
        card.Refresh(card.Listing, _online);            // take a fresh look at what is installed now
        // An up-to-date application is not reinstalled unless a callback needs the file, such as
        // saving a skill for the chat app.
        if (card.State.Action == CardAction.Open && use is null)
        {
            Status(card.Note ?? $"{card.Name} is already up to date.");
            return false;
        }

        var entry = card.Listing.Entry;
        // Skills are simple files for the AI app: nothing to close, and no shortcut to start.
        // Plugins never run on this PC at all: a running AI app is not in the way of saving one.
        // An add-in waits for a running Revit only when it is updated, not when it is added.
        var running = !card.IsSkill && !card.IsPlugin
            && (card.IsAddin ? use is null && Addins.RevitRunning() : Detection.IsRunning(entry));
        // An add-in is never closed for the user: an interactive update only reports that Revit is
        // open, and an automatic one stays quiet.
        if (running && card.IsAddin)
        {
            if (askToClose) Status("Revit is open. Save your work and close Revit, " +
                "then update the add-in.", danger: true);
            return false;
        }
        if (running && !askToClose) return false;     // automatic updates leave a running app alone
        // The user must agree before a running application is closed; declining leaves everything
        // as it was.
        if (running && !ConfirmDialog.Ask(this, $"Close {card.Name} first",
            $"{card.Name} is running. An application is never replaced while it runs.\n\n" +
            $"SynoFen can close it for you, as its own close button would: nothing unsaved is lost in {card.Name}. " +
            "It opens again from its card.",
            "Close it and update"))
            return false;

        var what = $"{card.Name} {release.Version}";
        // Read before the busy state begins, because it decides both the log line and the final
        // message.
        var repair = card.State.Action == CardAction.Repair;
        if (repair) Log.Write($"{card.Name}: repair (changed program files), installing the signed {release.Version} again");
        // Raising the busy count disables Check now and Update all and makes CheckAsync return at
        // once; the finally block lowers it again on every path.
        _busy++;
        UpdateButtons();
        // Disposed when the method returns, after the finally block has cleared card.Download.
        using var cancel = new CancellationTokenSource();    // the Cancel button on the card
        try
        {
            if (running)
            {
                card.SetBusy("Closing…", 0);
                Status($"Working… closing {card.Name}.");
                // Waits up to 15 seconds for the application to close; if it does not, the method
                // returns false and the finally block still runs.
                if (!await Installer.CloseAsync(entry, TimeSpan.FromSeconds(15)))
                {
                    Status($"{card.Name} did not close. Close it yourself, then select Update again.", danger: true);
                    return false;
                }
            }
            // Attaching the token to the card lets Cancel_Click stop this download.
            card.Download = cancel;
            card.SetBusy("Downloading… 0 %", 0);
            Status($"Working… installing {what}.");
            // Progress runs from 0 to 1 and reports back on the UI thread; for example, 0.42 shows
            // "Downloading… 42 %" and 1 shows "Installing…".
            var progress = new Progress<double>(p => card.SetBusy(p >= 1 ? "Installing…" : $"Downloading… {p * 100:0} %", p));
            // These three kinds arrive as a zip that is used directly and never run as an
            // installer.
            if (card.IsSkill || card.IsAddin || card.IsPlugin)
            {
                var zip = await _installer.DownloadAsync(card.Name, release, progress, cancel.Token);
                try
                {
                    // A given callback decides what the zip is for; otherwise an add-in goes into
                    // the Revit versions found and a skill into Claude Code, and the returned
                    // sentence becomes the status.
                    Status((use ?? (path =>
                    {
                        if (card.IsAddin)
                        {
                            // A card can span Revit versions: set those present now.
                            var years = Addins.Found(entry).Keys.ToArray();
                            Addins.Install(entry, release.Version, path, years);
                            return repair ? $"{what} is repaired in Revit {string.Join(", ", years)}: the genuine files are back."
                                : $"{what} is updated in Revit {string.Join(", ", years)}.";
                        }
                        Skills.AddToClaudeCode(entry, release.Version, path);
                        return $"{what} is added to Claude Code. Ask Claude for it by name, " +
                            $"or type /{entry.Id}.";
                    }))(zip));
                }
                finally
                {
                    // The zip is deleted even when the callback throws.
                    File.Delete(zip);   // a skill package or a add-in zip is never kept
                }
                return true;
            }
            // The current installation is passed along with the new release.
            await _installer.InstallAsync(card.Listing.Entry, release, card.Installed, progress, cancel.Token);
            Status(repair ? $"{what} is repaired: the genuine files are back." : $"{what} is installed.");
            return true;
        }
        catch (InstallException ex)
        {
            Status(ex.Message, danger: true);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Log.Write($"{what}: download cancelled");
            Status($"The download of {what} was cancelled. Nothing was installed.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write($"{what}: download failed: {ex.Message}");
            Status($"The download of {what} stopped. Check the internet connection and try again.", danger: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"{what}: {ex.Message}");
            Status($"The download of {what} could not be saved on this PC. {ex.Message}", danger: true);
        }
        finally
        {
            // Always runs: the busy count goes down, the card leaves its busy state, and the cards
            // and page are rebuilt so the buttons match the result.
            _busy--;
            card.Download = null;
            card.SetBusy(null);
            Rebuild();                          // restore buttons and refresh the page
            RefreshPage();
        }
        return false;
    }

    /// <summary>
    /// When no download is running the card's Download is null and nothing happens.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.Download?.Cancel();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Needs both a card and an installed application.
        if (CardOf(sender) is not { } card || card.Installed is not { } app) return;
        try
        {
            Installer.Open(card.Listing.Entry, app);
            Status($"{card.Name} is starting.");
        }
        catch (InstallException ex)
        {
            Status(ex.Message, danger: true);
        }
    }

    /// <summary>Opens the card's menu under its button.</summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Places the button's context menu against the button before opening it.
        if (sender is Button b && b.ContextMenu is { } menu)
        {
            menu.PlacementTarget = b;
            menu.IsOpen = true;
        }
    }

    // --- Application page and the other tabs --------------------------------

    /// <summary>The card opens its own page, wherever it is.</summary>
    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        // Web cards have no page; they open their site instead.
        if (card.IsWeb) { OpenWeb(card); return;}
        // Switches to the card's own category first, so Back returns to the list the card belongs
        // to.
        if (card.Kind != _kind) ShowKind(card.Kind);
        AppPage.DataContext = card;
        // From the menu, the page opens on its second tab.
        AppTabs.SelectedIndex = sender is MenuItem ? 1 : 0;
        RefreshPage();
        ShowPage(AppPage);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowPage(ApplicationsPage);

    /// <summary>The application page shows the events of that app from the log.</summary>
    private void RefreshPage()
    {
        // Does nothing until a card's page has been opened.
        if (AppPage.DataContext is not AppCard card) return;
        var name = card.Name;
        // Takes the last 1000 log lines and keeps every line containing the card's name, whatever
        // its case.
        var events = Log.Tail(1000).Split(Environment.NewLine)
            .Where(l => l.Contains(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        AppLogBox.Text = events.Length == 0
            ? $"SynoFen has not done anything with {name} yet."
            : string.Join(Environment.NewLine, events);
    }

    private void Web_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card) OpenWeb(card);
    }

    private void OpenWeb(AppCard card)
    {
        // Only https addresses are opened; anything else is ignored.
        if (!Kinds.IsHttps(card.Url)) return;
        // Another party's site is confirmed once; after the first confirmation the flag is saved
        // and the notice is not shown again.
        if (!card.IsYours && !_settings.WebNoticeSeen)
        {
            if (!ConfirmDialog.Ask(this, $"Open {card.Name}?",
                $"{new Uri(card.Url).Host} opens in your browser. It is another company's website: " +
                "we recommend it to engineers, but we are not their partner and do not see what you do there.",
                $"Open ↗", destructive: false)) return;
            _settings.WebNoticeSeen = true;
            _settings.Save();
        }
        Process.Start(new ProcessStartInfo(card.Url) { UseShellExecute = true })?.Dispose();
        Log.Write($"opened {card.Name} ({card.Url})");
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        // Opens only when the card has a website and an address.
        if (CardOf(sender) is { HasWebsite: true, Website: { } url })
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>The application is hidden from its tab until the list of hidden applications is emptied.</summary>
    private void Hide_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        // The id is added only once, so the hidden list has no duplicates.
        if (!_settings.HiddenApps.Contains(card.Id)) _settings.HiddenApps.Add(card.Id);
        _settings.Save();
        // Returns to the list, because the page's card is now hidden.
        ShowPage(ApplicationsPage);
        Rebuild();
        Status($"{card.Name} is hidden. Show it again in Settings.");
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Only an installed card can be removed.
        if (CardOf(sender) is not { Installed: { } app } card) return;
        if (card.IsAddin)
        {
            // Only Revit's .addin files go; the shared application folder stays.
            if (Addins.RevitRunning())
            {
                Status($"Revit is open. Close Revit, then remove {card.Name}.", danger: true);
                return;
            }
            // The years are read before removal, so the message can name them.
            var years = Addins.Found(card.Listing.Entry).Keys;
            var what = string.Join(", ", years);
            if (!ConfirmDialog.Ask(this, $"Remove {card.Name} from Revit?",
                    $"It is taken out of Revit {what}. Add it again any time from its card.",
                    "Remove", destructive: true)) return;
            try
            {
                Addins.Remove(card.Listing.Entry);
                Status($"{card.Name} was removed from Revit {what}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Status($"{card.Name} could not be removed: {ex.Message}", danger: true);
            }
            // The cards are rebuilt whether the removal succeeded or not.
            Rebuild();
            RefreshPage();
            return;
        }
        if (card.IsPlugin)
        {
            if (!ConfirmDialog.Ask(this, $"Forget {card.Name} on this PC?",
                "SynoFen forgets that you added it, and its card offers Add to Claude again. " +
                "The plugin itself stays in Claude: remove it there.", "Forget", destructive: true)) return;
            // Only the local record is dropped; the plugin stays in Claude, as the dialog says.
            Plugins.Forget(card.Listing.Entry);
            Status($"{card.Name} was forgotten on this PC. To remove the plugin itself, remove it in Claude.");
            Rebuild();
            RefreshPage();
            return;
        }
        if (card.IsSkill)
        {
            // Just the files in the skills folder. Chats that already used it keep their copy.
            if (!ConfirmDialog.Ask(this, $"Remove {card.Name} from Claude Code?",
                $"Claude Code stops using it. Add it again any time from its card.", "Remove", destructive: true)) return;
            try
            {
                Skills.Remove(card.Listing.Entry);
                Status($"{card.Name} was removed from Claude Code.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Status($"{card.Name} could not be removed: {ex.Message}", danger: true);
            }
            Rebuild();
            RefreshPage();
            return;
        }
        // Desktop applications are uninstalled, after a destructive confirmation.
        if (!ConfirmDialog.Ask(this, $"Remove {card.Name} from this PC?",
            "The program is removed. Its settings stay on this PC, and a later installation finds them again.",
            "Remove", destructive: true)) return;
        // Marks the work as busy, as InstallAsync does, so no check runs during the removal.
        _busy++;
        UpdateButtons();
        card.SetBusy("Removing…");
        Status($"Working… removing {card.Name}.");
        try
        {
            await Installer.UninstallAsync(card.Listing.Entry, app);
            Status($"{card.Name} was removed. Its settings stay on this PC.");
        }
        catch (InstallException ex)
        {
            Status(ex.Message, danger: true);
        }
        finally
        {
            // The finally block restores the counts and buttons on success and on failure.
            _busy--;
            card.SetBusy(null);
            Rebuild();
            RefreshPage();
        }
    }

    /// <summary>
    /// The clicked element's DataContext as a card, or null when it is not one.
    /// </summary>
    private static AppCard? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as AppCard;

    // --- Updates of SynoFen itself -----------------------------------------

    /// <summary>
    /// Reads the newest release of SynoFen itself, and shows the banner when it is
    /// newer than this copy.
    /// </summary>
    private async Task CheckSelfAsync()
    {
        try
        {
            _selfRelease = await _catalogue.ReadReleaseAsync(Config.SelfUpdateUrl);
        }
        catch (Exception ex) when (ex is NotGenuineException or HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or InvalidDataException)
        {
            Log.Write($"self-update check: {ex.Message}");
            _selfRelease = null;
        }
        // The banner appears only when the published version is newer than this copy and Later has
        // not been chosen.
        var available = _selfRelease is { } r && AppState.IsNewer(r.Version, Config.Version);
        if (available)
        {
            UpdateBannerTitle.Text = "SynoFen " + _selfRelease!.Version + " is ready to install.";
            // Any release notes come first, followed by the fixed sentence.
            UpdateBannerText.Text = (string.IsNullOrWhiteSpace(_selfRelease.Notes) ? "" : _selfRelease.Notes.Trim() + "  ")
                + "SynoFen closes, updates itself and opens again.";
        }
        ShowSelfBanner(available && !_laterChosen);
    }

    /// <summary>
    /// The same visibility is set on both the Applications banner and the Updates page banner.
    /// </summary>
    private void ShowSelfBanner(bool show)
        => UpdateBanner.Visibility = UpdatesSelfBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    private async void CheckSelf_Click(object sender, RoutedEventArgs e)
    {
        CheckSelfButton.IsEnabled = false;
        // Asking explicitly clears an earlier Later, so the banner can show again.
        _laterChosen = false;
        Status("Checking for a new SynoFen…");
        await CheckSelfAsync();
        CheckSelfButton.IsEnabled = true;
        // There are three outcomes: the information could not be read, a newer version exists, or
        // this copy is the newest.
        Status(_selfRelease is null
            ? "SynoFen's own update information could not be read. Try again later."
            : AppState.IsNewer(_selfRelease.Version, Config.Version)
                ? $"SynoFen {_selfRelease.Version} is ready to install: see the Applications page."
                : $"SynoFen {Config.Version} is the newest version.");
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // Only in memory: the banner can come back at the next start.
        _laterChosen = true;
        ShowSelfBanner(false);
        Status("The update waits until SynoFen opens next time.");
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Without known release information it checks first and stops; a second click then
        // updates.
        if (_selfRelease is null) { await CheckSelfAsync(); return; }
        // A local copy, so a check finishing during the download cannot change which release is
        // installed.
        var release = _selfRelease;
        if (!ConfirmDialog.Ask(this, $"Update SynoFen to {release.Version}?",
            "SynoFen closes, installs the new version signed for these settings, and opens again. " +
            "Nothing unsaved is lost in any application.", "Close and update"))
            return;
        Status($"Working… downloading SynoFen {release.Version}: 0 %.");
        try
        {
            var installer = await _installer.DownloadAsync("SynoFen", release,
                new Progress<double>(p => Status($"Working… downloading SynoFen {release.Version}: {p * 100:0} %.")));

            // After the installer has been started, Quit sets _quitting so the window really
            // closes instead of going to the tray.
            Installer.InstallSelf(installer);
            Quit();
        }
        catch (InstallException ex)
        {
            // A failed download leaves no partial file behind.
            _installer.ClearPartial();
            Status(ex.Message, danger: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _installer.ClearPartial();
            Log.Write($"SynoFen {release.Version}: download failed: {ex.Message}");
            Status($"The download of SynoFen {release.Version} stopped. Check the internet connection and try again.", danger: true);
        }
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The start page and the applications lists are built when the window opens:
        // these handlers run for components that come first.
        if (_showing || HomePage is null || ApplicationsPage is null || UpdatesPage is null
            || SettingsPage is null || AppPage is null || LicencesPage is null || AccountPage is null || _homeWeb is null) return;
        // Category buttons carry their kind in Tag and open the Applications page filtered to that
        // kind.
        if (sender is RadioButton { Tag: string kind })
        {
            ShowKind(kind);
            ShowPage(ApplicationsPage);
            return;
        }
        // The other buttons map to their own pages, and any unknown sender goes to the welcome
        // page.
        ShowPage(sender == UpdatesNav ? (FrameworkElement)UpdatesPage
            : sender == SettingsNav ? SettingsPage
            : sender == LicencesNav ? LicencesPage
            : sender == AccountNav ? AccountPage
            : HomePage);
    }

    private void ShowPage(FrameworkElement page)
    {
        // Exactly one page is visible.
        foreach (var p in new FrameworkElement[] { HomePage, ApplicationsPage, AppPage, UpdatesPage, LicencesPage, AccountPage, SettingsPage })
            p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;

        // _showing makes the Nav_Checked raised by the next assignment return at once, so it does
        // not call ShowPage again.
        _showing = true;                                   // checking, not a click
        (page == SettingsPage ? SettingsNav : page == UpdatesPage ? UpdatesNav
            : page == LicencesPage ? LicencesNav : page == AccountPage ? AccountNav
            : page == HomePage ? HomeNav : NavOf(_kind)).IsChecked = true;
        _showing = false;

        // Licences and signed-in PCs are loaded again each time their page opens.
        if (page == LicencesPage) RefreshLicencesAsync();
        if (page == AccountPage) LoadPcsAsync();
    }

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        // Skipped while the window is being built, when the constructor sets the box.
        if (!IsLoaded) return;           // arrives while the window is being built
        var on = StartWithWindowsBox.IsChecked == true;
        try
        {
            // Registers the running executable's own path to start with Windows.
            Startup.Set(on, Environment.ProcessPath);
            Log.Write("start with Windows: " + (on ? "on" : "off"));
            Status(on ? "SynoFen starts with Windows, minimised." : "SynoFen no longer starts with Windows.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            Log.Write("start with Windows: " + ex.Message);
            Status("Windows did not allow SynoFen to start with it. Nothing was changed.", danger: true);
            // Sets the box back to what Windows actually has.
            StartWithWindowsBox.IsChecked = Startup.IsOn();    // shows what Windows has
        }
    }

    private void Notify_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.Notify = NotifyBox.IsChecked == true;
        _settings.Save();
        Status(_settings.Notify
            ? "SynoFen tells you when something new is published."
            : "SynoFen no longer shows notifications.");
    }

    private void AutoUpdate_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.AutoUpdateClosed = AutoUpdateBox.IsChecked == true;
        _settings.Save();
        Status(_settings.AutoUpdateClosed
            ? "Closed applications are updated after each check."
            : "Updates wait until you select Update.");
    }

    private void Tray_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The tray keeps its icon on close and the saved setting changes together.
        _tray.Kept = _settings.TrayIcon = TrayBox.IsChecked == true;
        _settings.Save();
        Status(_settings.TrayIcon
            ? "SynoFen stays next to the clock when its window is closed."
            : "Closing the window ends SynoFen.");
    }

    private void CheckEvery_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _settings.CheckEvery4Hours = CheckEveryBox.IsChecked == true;
        _settings.Save();
        // The timer follows the setting at once, without waiting for the next start.
        if (_settings.CheckEvery4Hours) _timer.Start(); else _timer.Stop();
        Status(_settings.CheckEvery4Hours ? "SynoFen checks every 4 hours." : "SynoFen checks only when you select Check now.");
    }

    private void ShowHiddenCount()
    {
        var n = _settings.HiddenApps.Count;
        // Zero gives a hint about the ⋯ menu; otherwise the count, for example "2 applications
        // hidden from the list."
        HiddenText.Text = n == 0 ? "None. Hide an application from its \"⋯\" menu." : Count(n, "application") + " hidden from the list.";
        ShowHiddenButton.IsEnabled = n > 0;
    }

    private void ShowHidden_Click(object sender, RoutedEventArgs e)
    {
        // Shows every hidden application at once; there is no way to show a single one.
        _settings.HiddenApps.Clear();
        _settings.Save();
        // Rebuild also updates the hidden count shown on the Settings page.
        Rebuild();
        Status("Every application is shown again.");
    }

    private void ShowLog_Changed(object sender, RoutedEventArgs e)
    {
        var show = ShowLogToggle.IsChecked == true;
        LogBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Reads the last 300 lines when the log is shown; the box does not update while it stays
        // open.
        if (show) LogBox.Text = Log.Tail(300);
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first, so Explorer always has a folder to open.
        Directory.CreateDirectory(Log.Folder);
        Process.Start(new ProcessStartInfo(Log.Folder) { UseShellExecute = true })?.Dispose();
    }

    // --- Account: sign in, licences and the applications -------------------

    /// <summary>Resumes a saved sign-in and reads the licences of the account.</summary>
    private async Task StartAccountAsync()
    {
        try
        {
            // A resumed sign-in reads the licences at once.
            if (await _account.ResumeAsync()) await RefreshLicencesAsync();
        }
        catch (AccountException ex)
        {
            Status(ex.Message, danger: true);
        }
        ShowAccount();
        // The sign-in page opens by itself only when the user has not chosen to skip it.
        if (!_account.SignedIn && !_settings.SignInSkipped) ShowSignIn();
    }

    /// <summary>Opens the sign-in page on its first tab, with no error shown.</summary>
    private void ShowSignIn()
    {
        // Clears all three forms' messages, so an earlier error is not shown again.
        FrameworkElement[] forms = [SignInError, RegError, ForgotError];
        foreach (var block in forms)
        {
            block.Visibility = Visibility.Collapsed;
        }
        SignInTabs.SelectedItem = SignInTab;
        SignInPage.Visibility = Visibility.Visible;
        SignInEmail.Focus();
    }

    private void ShowSignIn_Click(object sender, RoutedEventArgs e) => ShowSignIn();

    private void SkipSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Saved, so the sign-in page does not open by itself at later starts.
        _settings.SignInSkipped = true;
        _settings.Save();
        SignInPage.Visibility = Visibility.Collapsed;
        Status("Everything works without an account, except the Licences page and the one-click activation.");
    }

    private void GoRegister_Click(object sender, RoutedEventArgs e) => SignInTabs.SelectedItem = RegisterTab;

    private async void SignIn_Click(object sender, RoutedEventArgs e)
        => await AskServiceAsync(SignInButton, SignInError, async () =>
        {
            // The password is cleared only after success, because a failure throws before that
            // line and the user can correct it.
            await _account.SignInAsync(SignInEmail.Text, SignInPassword.Password,
                StaySignedInBox.IsChecked == true);
            SignInPassword.Clear();
            await AfterSignInAsync();
        });

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // One button serves both steps: the visible code panel shows that the account has been
        // created and the e-mail now needs its code.
        if (RegCodePanel.Visibility != Visibility.Visible)
        {
            // The local checks run in order (name, an @ in the e-mail, then the password rule),
            // and the first problem found is shown.
            var problem = RegName.Text.Trim().Length == 0 ? "Write your name."
                : !RegEmail.Text.Contains('@') ? "Write the e-mail you use for your licences."
                : PasswordRule.Problem(RegPassword.Password, RegPassword2.Password, RegEmail.Text);
            if (problem is not null)
            {
                ShowText(RegError, problem);
                return;
            }
            await AskServiceAsync(RegisterButton, RegError, async () =>
            {
                await _account.RegisterAsync(RegName.Text, RegCompany.Text, RegEmail.Text, RegPassword.Password);
                RegPassword.Clear();
                RegPassword2.Clear();
                RegisterForm.Visibility = Visibility.Collapsed;
                RegCodePanel.Visibility = Visibility.Visible;
                RegCodeText.Text = $"We sent a 6-digit code to {RegEmail.Text.Trim()}. Write it here "
                    + "to confirm the e-mail.";
                RegisterButton.Content = "Confirm";
                RegCode.Focus();
            });
            return;
        }
        // Confirming with the code signs in and puts the form back in its first state.
        await AskServiceAsync(RegisterButton, RegError, async () =>
        {
            await _account.ConfirmAsync(RegEmail.Text, RegCode.Text, StaySignedInBox.IsChecked == true);
            RegCode.Clear();
            RegisterForm.Visibility = Visibility.Visible;
            RegCodePanel.Visibility = Visibility.Collapsed;
            RegisterButton.Content = "Create account";
            await AfterSignInAsync();
        });
    }

    private async void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // The first step asks for a code, and the same button then sets the new password.
        if (ForgotCodePanel.Visibility != Visibility.Visible)
        {
            await AskServiceAsync(ForgotButton, ForgotError, async () =>
            {
                await _account.ForgotAsync(ForgotEmail.Text);
                ForgotCodePanel.Visibility = Visibility.Visible;
                ForgotButton.Content = "Set the new password";
                ShowText(ForgotError,
                    $"If {ForgotEmail.Text.Trim()} has an account, a 6-digit code is on its way.", good: true);
            });
            return;
        }
        // The new password is checked locally before the service is asked.
        var problem = PasswordRule.Problem(ForgotPassword.Password, ForgotPassword2.Password, ForgotEmail.Text);
        if (problem is not null)
        {
            ShowText(ForgotError, problem);
            return;
        }
        await AskServiceAsync(ForgotButton, ForgotError, async () =>
        {
            await _account.ResetAsync(ForgotEmail.Text, ForgotCode.Text, ForgotPassword.Password);
            ForgotPassword.Clear();
            ForgotPassword2.Clear();
            ForgotCode.Clear();
            ForgotCodePanel.Visibility = Visibility.Collapsed;
            ForgotButton.Content = "Send the code";
            ForgotError.Visibility = Visibility.Collapsed;
            // After a reset the sign-in tab opens with the e-mail filled in.
            SignInEmail.Text = ForgotEmail.Text.Trim();
            SignInTabs.SelectedItem = SignInTab;
            ShowText(SignInError, "Your password is changed. Sign in with the new one.", good: true);
        });
    }

    private async Task AfterSignInAsync()
    {
        SignInPage.Visibility = Visibility.Collapsed;
        ShowAccount();
        await RefreshLicencesAsync();
        Status($"Signed in as {_account.Account?.Email}.");
    }

    /// <summary>Runs a request to the licence service and shows its error under the form.</summary>
    private async Task AskServiceAsync(Button button, TextBlock error, Func<Task> work)
    {
        // The button is disabled during the request against double submits, and re-enabled in
        // finally.
        button.IsEnabled = false;
        error.Visibility = Visibility.Collapsed;
        try
        {
            await work();
        }
        catch (AccountException ex)
        {
            // Only AccountException is shown under the form; any other exception is not caught
            // here.
            ShowText(error, ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void ShowText(TextBlock block, string text, bool good = false)
    {
        block.Text = text;
        // A resource reference, so the colour follows a later theme change.
        block.SetResourceReference(TextBlock.ForegroundProperty, good ? "SuccessBrush" : "DangerBrush");
        block.Visibility = Visibility.Visible;
    }

    private void ShowAccount()
    {
        var signedIn = _account.SignedIn;
        var account = _account.Account;
        AccountBoxButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SidebarSignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Without an account the sidebar shows generic words.
        AccountNameText.Text = account?.Name ?? "Your account";
        AccountCompanyText.Text = account?.Company ?? account?.Email ?? "not reached";
        // Initials are the upper-cased first letters of the first two words of the name, so a
        // three-word name gives two letters, and no name gives "?".
        AccountInitials.Text = string.Concat((account?.Name ?? "?").Split(' ',
            StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

        var whenIn = signedIn ? Visibility.Visible : Visibility.Collapsed;
        var whenOut = signedIn ? Visibility.Collapsed : Visibility.Visible;
        // Each control block of the two pages is shown only for one state, signed in or signed
        // out.
        LicencesTableCard.Visibility = ThisPcPanel.Visibility = LicencesButtons.Visibility = whenIn;
        AccountLeft.Visibility = AccountRight.Visibility = AccountButtons.Visibility = whenIn;
        LicencesSignedOut.Visibility = AccountSignedOut.Visibility = LicenceSignInButton.Visibility = whenOut;
        AccountSummaryText.Text = signedIn ? "Signed in as " + account?.Email : "Not signed in";
        if (account is not null)
        {
            ProfileName.Text = account.Name;
            ProfileCompany.Text = account.Company ?? "";
            ProfileEmail.Text = account.Email;
        }

        // Re-read the licence of every card: its buttons depend on the account.
        foreach (var card in _cards)
            card.SetLicence(Licensing.For(card.Listing.Entry, _licences, _account.SignedIn));
    }

    private async Task RefreshLicencesAsync()
    {
        if (_account.SignedIn)
        {
            try
            {
                _licences = await _account.LicencesAsync();
            }
            catch (AccountException ex)
            {
                Status(ex.Message, danger: true);
                // When the service reports the sign-in as ended, the window signs out locally too.
                if (ex.SignedOut) SignedOut();
            }
        }
        else _licences = null;
        // Missing licence files are written before the table is built, so the rows show the
        // result.
        await RewriteMissingLeasesAsync();
        // An empty list stands in when there are no licences, so the rows and counts below still
        // work.
        var list = _licences ?? new LicenceList([], [], Array.Empty<string>());
        var rows = Licences.Rows(list);
        LicencesTable.ItemsSource = rows;
        LicencesEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Active means the licence is held by this PC.
        var active = list.Licences.Count(l => l.Here);
        LicencesSummaryText.Text = _account.Account is null
            ? "Sign in to see the licences of your account."
            : $"What {_account.Account.Company ?? _account.Account.Name} owns · {Count(list.Licences.Length, "licence")} · {active} active on this PC";
        // Shows the machine name and the first eight characters of the fingerprint.
        ThisPcText.Text = Environment.MachineName + " · fingerprint "
            + Fingerprint.Value[..8] + "… (for support)";
        LicensedHereText.Text = active == 0 ? "None yet."
            : string.Join(", ", list.Licences.Where(l => l.Here).Select(l => l.ProductName));
        TrialsUsedText.Text = list.TrialsUsed.Length == 0 ? "None." : string.Join(", ", list.TrialsUsed);
        ShowAccount();
    }

    /// <summary>
    /// Writes again, once per run, the licence files that the account has on this PC
    /// but that are missing here.
    /// </summary>
    private async Task RewriteMissingLeasesAsync()
    {
        // Needs both a sign-in and a licence list.
        if (!_account.SignedIn || _licences is null) return;
        // The licence ids pass through _rewritten, so even a failed attempt is not repeated during
        // this run.
        foreach (var license in Licensing.ToRewrite(_licences, Entries()).Where(l => _rewritten.Add(l.Id)))
        {
            try
            {
                await _account.ActivateAsync(license.Id, Entries());
                Log.Write($"{license.ProductName}: missing licence files written again on this PC");
            }
            catch (Exception ex) when (ex is AccountException or IOException
                or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or FormatException)
            {
                Log.Write($"{license.ProductName}: the missing licence files could not be written ({ex.Message})");
            }
        }
        // The cards read their licences again, since files may have been written.
        foreach (var card in _cards)
            card.SetLicence(Licensing.For(card.Listing.Entry, _licences, _account.SignedIn));
    }

    /// <summary>Every product in the catalogue: what the server needs to tell one PC's applications from every other's.</summary>
    private CatalogueEntry[] Entries() => _snapshot?.Apps.Select(a => a.Entry).ToArray() ?? Array.Empty<CatalogueEntry>();

    /// <summary>Runs a licence action and reports how it went.</summary>
    private async Task LicenceActionAsync(Func<Task> work, string done)
    {
        // Without an account the action opens the sign-in page instead.
        if (!_account.SignedIn) { ShowSignIn(); return; }
        Status("Working… asking the licence service.");
        try
        {
            await work();
            Status(done);
        }
        catch (AccountException ex)
        {
            Status(ex.Message, danger: true);
            if (ex.SignedOut) SignedOut();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or FormatException)
        {
            Log.Write($"licence file: {ex.Message}");
            Status("The licence could not be written on this PC. " + ex.Message, danger: true);
        }
        // The licences are read again after success and after failure, so the table shows the
        // service's state.
        await RefreshLicencesAsync();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the card has a licence.
        if (CardOf(sender) is not { LicenceInfo.Licence: { } license } card) return;
        await LicenceActionAsync(() => _account.ActivateAsync(license.Id, Entries()), $"{card.Name} is licensed on this PC.");
    }

    private async void Trial_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the card has no product id.
        if (CardOf(sender) is not { } card || card.Listing?.Entry?.ProductId is not { } product) return;
        // A named trial of this same product, if the product has one, else the product itself.
        await LicenceActionAsync(() => _account.StartTrialAsync(card.LicenceInfo.TrialProductId ?? product, Entries()),
            $"The free trial of {card.Name} runs on this PC.");
    }

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { LicenceInfo.Licence: { } license } card) await ReleaseAsync(license, card.Name);
    }

    /// <summary>Frees this PC's place of a licence for another PC.</summary>
    private async Task ReleaseAsync(Licence licence, string name)
    {
        // Freeing this PC needs a destructive confirmation.
        if (!ConfirmDialog.Ask(this, "Free this PC?",
            $"This PC's place of {licence.Key} is freed for another PC. {name} stops working here until it is activated again.",
            "Free this PC", destructive: true)) return;
        await LicenceActionAsync(() => _account.ReleaseAsync(licence, Entries()),
            $"This PC is freed: {licence.Key} can be activated on another PC.");
    }

    private async void Row_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not LicenceRow row) return;
        // Each licence table row carries the one action it offers.
        switch (row.Action)
        {
            case RowAction.Release: await ReleaseAsync(row.Licence, row.Product); break;
            case RowAction.Activate: await LicenceActionAsync(() => _account.ActivateAsync(row.Licence.Id, Entries()),
                $"{row.Product} is licensed on this PC."); break;
            case RowAction.Trial: await LicenceActionAsync(() => _account.StartTrialAsync(row.ProductId, Entries()),
                $"The free trial of {row.Product} runs on this PC."); break;
            // Buying opens the website of the catalogue entry with that product id; when none
            // matches, OpenSite falls back to the site base.
            case RowAction.Buy: OpenSite(Entries().FirstOrDefault(a => a.ProductId == row.ProductId)?.Website); break;
        }
    }

    /// <summary>Every PC that has the seat of a licence, with the one being used now marked.</summary>
    private async void Pcs_Click(object sender, RoutedEventArgs e)
    {
        // The licence button of a card, or a row of the table.
        var licence = ((sender as FrameworkElement)?.DataContext as LicenceRow)?.Licence
            ?? CardOf(sender)?.LicenceInfo.Licence;
        if (licence is null) return;
        // The dialog loads the PCs through the first callback and frees one through the second,
        // which returns null on success or a message to show; when Show returns false, nothing
        // more happens.
        if (!PcsDialog.Show(this, licence, () => _account.PcsOfAsync(licence.Id), async pc =>
        {
            try
            {
                // Freeing this PC uses the same release as Free this PC; freeing another PC uses
                // the account call for that PC.
                if (pc.ThisPc) await _account.ReleaseAsync(licence, Entries());
                else await _account.FreePcAsync(licence, pc);
                return null;
            }
            catch (AccountException ex)
            {
                return ex.Message;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "The licence file on this PC could not be deleted. " + ex.Message;
            }
        })) return;
        Status($"{licence.ProductName}: a PC was freed.");
        await RefreshLicencesAsync();
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => OpenSite(CardOf(sender)?.Website);

    /// <summary>The links of this day's catalogue; an absent one keeps its built-in page, or the website.</summary>
    private void ShowLinks(SiteLinks links)
    {
        // Every link falls back to the catalogue's website, or to the built-in one.
        var site = links.Website ?? SiteLinks.Default.Website;
        // GitHub and LinkedIn fall back to their built-in pages and the other links to the
        // website; for example, a missing YouTube link opens the website.
        foreach (var (button, url) in new (Button Button, string? Url)[]
        {
            (FooterWebsite, links.Website),
            (FooterGitHub, links.GitHub ?? SiteLinks.Default.GitHub),
            (FooterLinkedInText, links.LinkedIn ?? SiteLinks.Default.LinkedIn),
            (FooterLinkedIn, links.LinkedIn ?? SiteLinks.Default.LinkedIn),
            (FooterYouTube, links.YouTube),
            (FooterInstagram, links.Instagram),
            (FooterTikTok, links.TikTok),
        })
            button.Tag = url ?? site;
    }

    private void FooterLink_Click(object sender, RoutedEventArgs e) =>
        OpenSite((sender as FrameworkElement)?.Tag as string);

    /// <summary>Only ever a website address: a wrong one from the server opens the address SynoFen comes from.</summary>
    private void OpenSite(string? site)
    {
        // Only an absolute https address is opened; null, relative or http addresses open the site
        // base instead.
        var address = Uri.TryCreate(site, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.ToString() : Config.SiteBase.ToString();
        Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
    }

    private async void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        if (!_account.SignedIn) { ShowSignIn(); return; }
        string? product = null;
        // The callback runs while the dialog is open; a returned message keeps it open, and null
        // closes it.
        if (!PromptDialog.Ask(this, "Enter a licence key",
            "A key looks like RUM-7K3Q-XW4T-RB9E and comes from the owner by e-mail. " +
            "It activates the application on this PC.", "Activate",
            [new PromptField("Licence key", Hint: "The product is recognised from the first letters.")],
            async values =>
            {
                // An empty key is refused without asking the service.
                if (values[0].Trim().Length == 0) return "Write the key from the e-mail.";
                try
                {
                    var license = await _account.ClaimKeyAsync(values[0], Entries());
                    // Captured for the status line after the dialog closes.
                    product = license.ProductName;
                    return null;
                }
                catch (AccountException ex) { return ex.Message; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException or FormatException)
                {
                    // Corrupt or filed-down local data must not end the task unobserved.
                    return "The licence could not be written on this PC. " + ex.Message;
                }
            })) return;
        // Runs only after a successful claim, when product has been set.
        Status($"{product} is licensed on this PC.");
        await RefreshLicencesAsync();
    }

    /// <summary>The account button in the sidebar opens the Account page; the page's own button signs out.</summary>
    private void AccountBox_Click(object sender, RoutedEventArgs e) => ShowPage(AccountPage);

    /// <summary>Lists the PCs signed in with the account.</summary>
    private async Task LoadPcsAsync()
    {
        // Without an account there are no PCs to list.
        if (!_account.SignedIn) return;
        try
        {
            PcsList.ItemsSource = (await _account.PcsAsync()).Select(p => new PcRow(p)).ToList();
        }
        catch (AccountException ex)
        {
            Status(ex.Message, danger: true);
            if (ex.SignedOut) SignedOut();
        }
    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // An empty name is refused before the service is asked.
        if (ProfileName.Text.Trim().Length == 0)
        {
            Status("Write your name.", danger: true);
            return;
        }
        try
        {
            await _account.SaveProfileAsync(ProfileName.Text, ProfileCompany.Text);
            ShowAccount();
            Status($"Saved at {DateTime.Now:HH:mm}.");
        }
        catch (AccountException ex)
        {
            Status(ex.Message, danger: true);
        }
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        var email = _account.Account?.Email ?? "";
        if (!PromptDialog.Ask(this, "Change password", "The other PCs stay signed in.", "Change password",
            [new PromptField("Current password", Password: true),
            new PromptField("New password", Password: true,
                Hint: PasswordRule.Text),
            new PromptField("New password, once more", Password: true)],
            async v =>
            {
                // The password rule is checked locally before the current password is sent.
                var problem = PasswordRule.Problem(v[1], v[2], email);
                if (problem is not null) return problem;
                try
                {
                    await _account.ChangePasswordAsync(v[0], v[1]);
                    return null;
                }
                catch (AccountException ex) { return ex.Message; }
            })) return;
        Status("Your password is changed.");
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Ask(this, "Sign out?",
            "SynoFen forgets your account on this PC. The applications stay licensed where they are activated.",
            "Sign out")) return;
        // The service is asked first, then the window is reset.
        await _account.SignOutAsync();
        SignedOut();
        Status("Signed out on this PC.");
    }

    /// <summary>Signs a PC out of the account.</summary>
    private async void SignOutPc_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: PcRow row }) return;
        try
        {
            await _account.SignOutAsync(row.Id);
            Status($"{row.Name} is signed out.");
        }
        catch (AccountException ex)
        {
            Status(ex.Message, danger: true);
        }
        // The list is loaded again whether the sign-out worked or not.
        await LoadPcsAsync();
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        if (!PromptDialog.Ask(this, "Delete your account?",
            "The sign-in is removed on every PC. The licences stay with the owner and keep working where they are " +
            "activated. This cannot be undone.", "Delete account",
            [new PromptField("Your password", Password: true)],
            async v =>
            {
                try
                {
                    await _account.DeleteAccountAsync(v[0]);
                    return null;
                }
                catch (AccountException ex) { return ex.Message; }
            }, danger: true)) return;
        // Only reached after the service confirmed the deletion.
        SignedOut();
        Status("Your account is deleted.");
    }

    private void SignedOut()
    {
        // Drops the licences and PC list, resets the account controls and cards, returns to the
        // list and opens the sign-in page.
        _licences = null;
        PcsList.ItemsSource = null;
        ShowAccount();
        ShowPage(ApplicationsPage);
        ShowSignIn();
    }

    private void Status(string text, bool danger = false)
    {
        StatusText.Text = text;
        // The colour is a resource reference, so it follows the theme.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty,
            danger ? "DangerBrush" : "TextSecondaryBrush");
    }

    private void ShowBanner(string text)
    {
        BannerText.Text = text;
        Banner.Visibility = Visibility.Visible;
    }

    private void UpdateButtons()
    {
        // Check now and Update all are enabled only when no check and no install or removal is
        // running.
        var idle = !_checking && _busy == 0;
        CheckNowButton.IsEnabled = UpdatesCheckButton.IsEnabled = idle;
        UpdateAllButton.IsEnabled = UpdatesAllButton.IsEnabled = idle;
    }

    /// <summary>
    /// Only 1 takes the singular: 0 gives "0 updates", 1 gives "1 update" and 3 gives "3 updates".
    /// </summary>
    private static string Count(int n, string word) => n == 1 ? $"1 {word}" : $"{n} {word}s";

    /// <summary>Each category's one line on the welcome page.</summary>
    private static readonly Dictionary<string, string> KindLines = new()
    {
        [Kinds.Desktop] = "Windows programs for engineers",
        [Kinds.Addin] = "Tabs inside Revit",
        [Kinds.Plugin] = "Tools that work inside Claude",
        [Kinds.Skill] = "Ready engineering jobs for Claude and ChatGPT",
        [Kinds.Web] = "Ours first, then websites engineers use every day",
    };
}
