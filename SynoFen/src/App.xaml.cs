using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using SynoFen.Core;

using MessageBox = System.Windows.MessageBox;

namespace SynoFen;

/// <summary>SynoFen: a window that stays open, and can sit in the tray.</summary>
public partial class App : Application
{
    /// <summary>
    /// The unhandled-exception handler is attached before base.OnStartup and before any settings or
    /// windows load, so a failure from here on is logged and shown rather than ending the process.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        Log.Write($"SynoFen {Config.Version} started; data in {Config.DataFolder}");
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Write("unexpected: " + args.Exception);
            MessageBox.Show("Something went wrong, and SynoFen kept running.\n\n" + args.Exception.Message,
                            "SynoFen", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled is what keeps the app running after the message;
            // without it WPF would still shut down.
            args.Handled = true;
        };
        base.OnStartup(e);

        var settings = AppSettings.Load();
        Theme.Apply(settings.DarkTheme);
        // A class handler reaches every Window, dialogs included, so each one gets the themed
        // title bar when it loads without registering anything itself.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => { if (sender is Window window) Theme.TitleBar(window); }));

        // A background start first shows the window minimized and then hides it only when the tray
        // icon is on. Without a tray icon there would be no way back to a hidden window, so it
        // stays minimized in the taskbar instead.
        var window = new MainWindow(settings);
        // A login background start stays in the tray: nobody asked for a window.
        if (e.Args.Contains(Core.Startup.BackgroundArg))
        {
            window.WindowState = WindowState.Minimized;
        }
        window.Show();
        if (e.Args.Contains(Core.Startup.BackgroundArg) && settings.TrayIcon)
        {
            window.Hide();
        }
    }
}

/// <summary>
/// One card and everything a refresh changes about it. A refresh updates this
/// object in place and raises PropertyChanged, so the row is not rebuilt.
/// </summary>
public sealed class AppCard : System.ComponentModel.INotifyPropertyChanged
{
    private string? _busyText;
    private string? _iconPath;

    /// <summary>
    /// A new card starts as not installed, not running and offline, with an empty licence, until
    /// the first Refresh fills it in.
    /// </summary>
    public AppCard(AppListing listing)
    {
        Listing = listing;
        State = AppState.For(listing, null, false, false);
        LicenceInfo = new LicenceState(null, ChipKind.None, "", null, false, false, false, false, false, null);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public AppListing Listing { get; private set; }
    public InstalledApp? Installed { get; private set; }
    public CardState State { get; private set; }

    public string Id => Listing.Entry.Id;
    public string Name => Listing.Entry.Name;
    public string Description => Listing.Entry.Description ?? "";
    /// <summary>
    /// The first letter of the first two words, upper-cased: "site survey tool" gives "SS". A name
    /// with no words gives "".
    /// </summary>
    public string Initials => new string(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());
    public string ActionId => "Action_" + Id;

    /// <summary>The product's own icon, or null when it did not come with one.</summary>
    public ImageSource? Icon { get; private set; }
    public bool HasIcon => Icon != null;
    public string IconId => "Icon_" + Id;

    /// <summary>Set the icon from an image file; one that does not load leaves the card as it was.</summary>
    public void SetIcon(string? path)
    {
        if (path == null || path == _iconPath) return;
        // The path is remembered before loading, so a file that fails is not retried on every
        // refresh with the same path.
        _iconPath = path;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // Freeze makes the image read-only and usable from any thread.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            Icon = image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            Log.Write($"{Id}: icon not shown ({ex.Message})");
            return;
        }
        // A null property name tells bindings that every property may have changed. This is used
        // after each update in this class.
        PropertyChanged?.Invoke(this, new(null));
    }
    public string OpenId => "Open_" + Id;
    public string StateLine => State.StateLine;

    public string? Note => State.Note;
    public bool HasNote => !IsBusy && State.Note != null;
    public string ActionText => State.ActionText;

    /// <summary>A web link IS its own door: it gets the Open button, not a second one.</summary>
    public bool ShowAction => !IsBusy && State.Action != CardAction.Open && ForClaude;
    public bool ActionEnabled => State.ActionEnabled;
    public bool ShowOpen => !IsBusy && State.CanOpen;
    public bool IsBusy => _busyText != null;

    /// <summary>The in-flight download's cancellation, when there is one. Set by the window that owns the copy.</summary>
    public System.Threading.CancellationTokenSource? Download { get; set; }

    /// <summary>
    /// Once progress reaches 1 the copy is complete, and cancelling is no longer offered.
    /// </summary>
    public bool CanCancel => IsBusy && Download != null && Progress < 1;
    public string CancelId => "Cancel_" + Id;
    public string BusyText => _busyText ?? "";
    public double Progress { get; private set; }
    public string DetailsId => "Details_" + Id;
    public string MoreId => "More_" + Id;

    public bool IsInstalled => Installed != null;
    public string InstalledText => Installed?.Version ?? "–";

    /// <summary>"2.0" alone is meaningless: the date tells you where you are.</summary>
    public string PublishedText
    {
        get
        {
            var release = Listing.Release;
            if (release == null) return "–";
            return release.Released is { Length: > 0 } date ? $"{release.Version} · {date}" : release.Version;
        }
    }

    /// <summary>Sortable by published date.</summary>
    public string ReleasedSort => Listing.Release?.Released ?? "";
    public string StateWord =>
        IsBusy ? BusyText
        : IsWeb ? "website"
        : Note ?? (State.Action == CardAction.Install ? "not installed"
             : State.Action == CardAction.Update ? "update available"
             : State.Action == CardAction.Repair ? "changed on this PC" : "installed");

    public string ReleaseTitle => Listing.Release == null ? "No release information" : PublishedText;
    public string ReleaseNotes => Listing.Release?.Notes ?? Listing.Problem ?? "";

    /// <summary>The card only ever shows the version it KNOWS.</summary>
    public string InstalledLine
    {
        get => _installedLine ?? (Installed is { } here ? $"Installed on this PC: {here.Version}." : "Not installed on this PC.");
        private set => _installedLine = value;
    }
    private string? _installedLine;

    /// <summary>
    /// Bytes to MB (1048576 bytes each), one decimal at most: 5767168 gives "5.5 MB", 1048576 gives
    /// "1 MB".
    /// </summary>
    public string SizeText => Listing.Release is { } r ? $"{r.Size / 1048576.0:0.#} MB" : "–";

    public string Website => Listing.Entry.Website;
    /// <summary>
    /// Only an absolute https address counts as a website. An http or relative one gets no link.
    /// </summary>
    public bool HasWebsite => Uri.TryCreate(Website, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps;
    public string UpdateId => "Update_" + Id;
    public string VersionChange => Installed is { } here && Listing.Release is { } published
        ? $"{here.Version} → {published.Version}" : "";
    public string ReleasedLine => Listing.Release is { Released: string day } && day.Length > 0
        ? $"Released {day} · {SizeText}" : SizeText;

    /// <summary>
    /// The licence on this card: a plain sentence, and two buttons at most. Kept here,
    /// like Release and Installed, so a refresh replaces it in place.
    /// </summary>
    public LicenceState LicenceInfo { get; private set; }
    public string ChipId => "Chip_" + Id;
    public string? ChipText => LicenceInfo.Chip;
    public bool HasChip => LicenceInfo.Chip != null;
    public ChipKind ChipKind => LicenceInfo.Kind;
    public string LicenceSentence => LicenceInfo.Sentence;
    public bool HasLicence => LicenceInfo.Licence != null;
    public string LicenceKey => LicenceInfo.Licence?.Key ?? "";
    public string LicenceKind => LicenceInfo.Licence is { } l ? Licences.KindText(l) : "";
    /// <summary>
    /// A licence without an end date reads "for ever".
    /// </summary>
    public string LicenceUntil => LicenceInfo.Licence?.Until ?? "for ever";

    /// <summary>"1 of 2 · this PC", saying how full the licence is.</summary>
    public string LicencePcs => LicenceInfo.Licence is { } l ? $"{l.PcsUsed} of {l.PcsAllowed}{(l.Here ? " · this PC" : "")}" : "";
    public bool CanActivate => LicenceInfo.CanActivate;
    public bool CanTrial => LicenceInfo.CanTrial;
    public bool CanRelease => LicenceInfo.CanRelease;
    public bool CanBuy => LicenceInfo.CanBuy;
    public bool CanEnterKey => LicenceInfo.CanEnterKey;

    public void SetLicence(LicenceState state)
    {
        LicenceInfo = state;
        PropertyChanged?.Invoke(this, new(null));
    }

    /// <summary>A web card is not an app: there is no file to detect and nothing to install.</summary>
    public string Kind => Kinds.Of(Listing.Entry);
    public bool IsWeb => Kind == Kinds.Web;

    /// <summary>The install and detail columns have meaning for apps only; a link has none.</summary>
    public bool IsNotWeb => !IsWeb;
    public bool IsYours => Listing.Entry.Yours;
    public string? KindBadge => Kinds.Badge(Listing.Entry);
    public bool HasKindBadge => KindBadge != null;
    public string WebId => "Web_" + Id;
    public string Url => Listing.Entry.Url;

    public bool IsSkill => Kind == Kinds.Skill;
    public bool IsPlugin => Kind == Kinds.Plugin;

    /// <summary>A Revit add-in: it goes into each Revit version on this PC that it supports.</summary>
    public bool IsAddin => Kind == Kinds.Addin;

    /// <summary>A skill that does not work with Claude gets no Claude button.</summary>
    public bool ForClaude => !IsSkill || Skills.WorksWith(Listing.Entry, "claude");

    /// <summary>A skill that also works with ChatGPT gets a button to add it there as well.</summary>
    public bool ShowGpt => IsSkill && !IsBusy && Skills.WorksWith(Listing.Entry, "chatgpt");
    public string GptId => "Gpt_" + Id;

    /// <summary>The name, then the state and any note: what a listener cannot read to themselves.</summary>
    public string Summary => Name + " | " + StateLine + (Note == null ? "" : " | " + Note);
    public override string ToString() => Summary;

    /// <summary>
    /// Refresh replaces Listing first, because IsWeb, IsAddin and the other kind checks read it.
    /// Each kind returns early, so only one branch runs.
    /// </summary>
    public void Refresh(AppListing listing, bool online)
    {
        Listing = listing;
        if (IsWeb)
        {
            Installed = null;   // a link has nothing to be installed
            // The state line shows the link's host, or nothing when the URL is not absolute.
            State = new CardState(CardAction.Open, "Open ↗", true, false,
                                  Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : "", null, false);
            PropertyChanged?.Invoke(this, new(null));
            return;
        }
        if (IsAddin)
        {
            // An add-in is not one install: it goes into each Revit version on this PC.
            // Refresh asks which versions have it and which could still take it.
            var found = Addins.Found(listing.Entry);
            var revits = Addins.RevitYears();
            // These are the Revit years on this PC that the add-in supports and does not yet have.
            var addable = revits.Where(y => Addins.Supports(listing.Entry, y) && !found.ContainsKey(y)).ToArray();
            var open = Addins.RevitRunning();
            Installed = Addins.Find(listing.Entry);
            var plain = AppState.For(listing, Installed, open, online);
            State = plain with
            {
                CanOpen = false,
                StateLine = plain.StateLine.Replace("Not installed", "Not added").Replace(" installed", " in Revit " + string.Join(", ", found.Keys))
            };
            // With Revit open, an update has to wait until it is closed.
            if (State.UpdateWaiting & open)
            {
                State = State with { Note = "Revit is open – close it to update the add-in." };
            }
            else if (plain.Action == CardAction.Install)
            {
                State = State with
                {
                    ActionText = "Add to Revit",
                    ActionEnabled = State.ActionEnabled && addable.Length > 0,
                    Note = revits.Length == 0 ? "Revit is not on this PC."
                         : addable.Length == 0 ? $"Works with {Kinds.Badge(listing.Entry)}; this PC has Revit {string.Join(", ", revits)}."
                         : State.Note
                };
            }
            else if (plain.Action == CardAction.Open && addable.Length > 0)
            {
                // The add-in is already somewhere, but another Revit here could still take it.
                // This can only be done online and with a release to copy.
                State = State with { Action = CardAction.Install, ActionText = "Add to another Revit", ActionEnabled = online && listing.Release != null };
            }
            // A copy that was changed since it was added is told apart from the others.
            State = Installed is { } add ? AppState.WithIntegrity(State, Integrity.Changed(listing.Entry.Id, add.Version), listing, online) : State;
            // For example: "In Revit 2024 (1.2). Revit on this PC: 2024, 2025."
            InstalledLine = (found.Count == 0 ? "Not in Revit on this PC."
                : "In " + string.Join(", ", found.Select(f => $"Revit {f.Key} ({f.Value})")) + ".")
                + (revits.Length == 0 ? " Revit is not on this PC."
                   : " Revit on this PC: " + string.Join(", ", revits) + ".");
            PropertyChanged?.Invoke(this, new(null));
            return;
        }
        if (IsPlugin)
        {
            Installed = Plugins.Find(listing.Entry);
            var plain = AppState.For(listing, Installed, false, online);
            // What SynoFen CAN see: that it put the plugin in Claude itself, and what; or that
            // nobody has. What it CANNOT see: that someone then changed it there.
            State = plain with
            {
                ActionText = plain.Action == CardAction.Update ? "Update in Claude" : "Add to Claude",
                CanOpen = false,
                // A plugin is not an app with a second copy: it is either in Claude or not.
                UpdateWaiting = false,
                // .Replace, not interpolation: "Not installed" and "installed" are not a pair.
                StateLine = plain.StateLine.Replace("Not installed", "Not added").Replace(" installed", " added to Claude"),
                Note = plain.Action == CardAction.Update
                    ? $"{listing.Release?.Version} is published. Add it to Claude again to update the plugin." : plain.Note
            };
            InstalledLine = Installed == null
                ? "Not added to Claude from this PC."
                : $"Added to Claude from this PC: {Installed.Version}. SynoFen cannot see inside Claude: update or remove the plugin there.";
            PropertyChanged?.Invoke(this, new(null));
            return;
        }
        if (IsSkill)
        {
            Installed = Skills.Find(listing.Entry);
            var plain = AppState.For(listing, Installed, false, online);
            State = plain with
            {
                ActionText = plain.Action == CardAction.Update ? "Update in Claude" : "Add to Claude",
                CanOpen = false,
                StateLine = plain.StateLine.Replace("Not installed", "Not added").Replace(" installed", " in Claude Code")
            };
            PropertyChanged?.Invoke(this, new(null));
            return;
        }
        Installed = Detection.Find(listing.Entry);
        // Whether the app is running is passed in, so the state can reflect a copy that is in use.
        State = AppState.For(listing, Installed, Detection.IsRunning(listing.Entry), online);
        // An installed copy that was changed on this PC is told apart from one that is only outdated.
        if (Installed is { } installed)
        {
            State = AppState.WithIntegrity(State, Integrity.Changed(listing.Entry.Id, installed.Version), listing, online);
        }
        PropertyChanged?.Invoke(this, new(null));
    }

    /// <summary>
    /// Progress runs from 0 to 1. While busy text is set, the action, open and note are hidden.
    /// </summary>
    public void SetBusy(string text, double progress = 0)
    {
        _busyText = text;
        Progress = progress;
        PropertyChanged?.Invoke(this, new(null));
    }
}
