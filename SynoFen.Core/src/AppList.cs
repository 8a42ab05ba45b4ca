/*
 * Decides whether one catalogue entry shows in the app list. It must first pass the
 * installed-state filter. Then, when a search is given, the trimmed text must appear in its name
 * or description, ignoring case.
 */
namespace SynoFen.Core;

/// <summary>Narrows the list of apps: a filter by what is installed and an optional search.</summary>
public static class AppList
{
    public static bool Matches(CatalogueEntry entry, InstalledApp? installed, CardState state, AppFilter filter,
                               string? search)
    {
        if (!(filter switch
            {
                AppFilter.Installed => installed is not null,
                AppFilter.Updates => state.UpdateWaiting,
                AppFilter.NotInstalled => installed is null,
                _ => true,
            })) return false;
        // A blank search keeps everything the filter passed; e.g. " rev " matches a name
        // containing "Rev".
        if (string.IsNullOrWhiteSpace(search)) return true;
        string needle = search.Trim();
        return entry.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || (entry.Description ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
    }
}
