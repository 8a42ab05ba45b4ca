using SynoFen.Core;

namespace SynoFen;

// One row in the Licences list - the plain-English view the provider asked for, so a
// customer doesn't have to read the table (and the DEV/PROD split is gone). Putting
// the buttons on `DataGrid` cells made their heights swing with the row, so the list
// is a `ListBox` of these instead (see LICENCES.md).
public sealed record LicenceRow(
    string ProductId, string Product, string Key, string Kind,
    string Pcs, string Until, string State, string ActionText, RowAction Action,
    Licence? Licence)
{
    // The view's button names, keyed by product so every row is independently addressable.
    public string RowId => "Row_" + ProductId;
    public string PcsId => "Pcs_" + ProductId;
    /// <summary>
    /// The PCs button needs a licence to count seats, so only rows backed by one show it.
    /// </summary>
    public bool HasPcs => Licence is not null;
    public bool HasAction => Action != RowAction.None;
}

internal static class Licences
{
    public static string KindText(Licence l) => l.Kind switch
    {
        "trial" => "Trial",
        "company" => "Paid · company",
        _ => "Paid",
    };

    // The licences by product name, then the trials not started.
    public static List<LicenceRow> Rows(LicenceList list)
    {
        var rows = list.Licences.OrderBy(l => l.ProductName).Select(l =>
        {
            // Expired or stopped outranks everything, so a lapsed trial shows "expired" rather
            // than a day count; a trial with one day left reads "1 day", any other count takes the
            // plural.
            var state = l.State is "expired" or "stopped"
                ? l.State
                : l.Kind == "trial" && l.Here
                    ? $"trial · {(l.DaysLeft == 1 ? "1 day" : $"{l.DaysLeft} days")} left"
                    : l.Here ? "active · this PC" : "active";
            (string action, RowAction wants) = l.State is "expired" or "stopped" || l.Kind == "trial"
                ? ("Buy…", RowAction.Buy)
                : !l.Here && l.PcsUsed < l.PcsAllowed ? ("Activate here", RowAction.Activate)
                : l.Here ? ("Free this PC", RowAction.Release)
                : ("", RowAction.None);
            // A key-less licence with no end date shows "for ever"; the seat text reads like "2 of
            // 3".
            return new LicenceRow(l.ProductId, l.ProductName, l.Key, KindText(l),
                $"{l.PcsUsed} of {l.PcsAllowed}", l.Until ?? "for ever", state, action, wants, l);
        });
        // Trials not yet started have no licence behind them, so the dash columns are blank and
        // Licence is null, which hides the PCs button.
        var pending = list.Trials.OrderBy(t => t.ProductName).Select(t => new LicenceRow(
            t.ProductId, t.ProductName, "–", "–", "–", "–",
            $"trial available · {t.Days} days", "Start free trial", RowAction.Trial, null));
        // Started licences always come before pending trials; each group is sorted by product name
        // on its own.
        return [.. rows, .. pending];
    }
}
