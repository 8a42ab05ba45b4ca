using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SynoFen.Core;

/// <summary>The maker's own channels, read with the catalogue.</summary>
public sealed record SiteLinks(
    string? Website,
    string? GitHub,
    string? LinkedIn,
    string? YouTube,
    string? Instagram,
    string? TikTok)
{
    /// <summary>The fixed fallback, for when the catalogue has none.</summary>
    public static readonly SiteLinks Default = new(
        Website: "https://synofen.com/",
        GitHub: "https://github.com/jane-doe-dev?tab=repositories",
        LinkedIn: "https://www.linkedin.com/in/jane-doe-dev/",
        YouTube: null, Instagram: null, TikTok: null);

    /// <summary>Only https addresses are kept.</summary>
    public SiteLinks Safe() => new(Https(Website), Https(GitHub), Https(LinkedIn), Https(YouTube), Https(Instagram), Https(TikTok));

    private static string? Https(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u.ToString() : null;
}

/// <summary>Everything addable: apps, AI skills, editor add-ins, and websites (all signed).</summary>
public sealed record Catalogue(CatalogueEntry[] Apps, SiteLinks? Links = null);

public sealed record ReleaseInfo(string Version, string Released, string File, long Size, string Sha256, string? Notes);

/// <summary>An addable item, its latest release (null for websites and entries whose release could not be read), and why not.</summary>
public sealed record AppListing(CatalogueEntry Entry, ReleaseInfo? Release, string? Problem);

public sealed record Snapshot(DateTime CheckedAt, AppListing[] Apps, SiteLinks? Links = null);

public sealed class NotGenuineException(Uri url) : Exception($"{url} is not genuine (signature check failed).");

/// <summary>Reads the catalogue. Every catalogue and release is verified before it is believed.</summary>
public sealed class CatalogueClient(HttpClient http, string publicKeyPem)
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<Snapshot> FetchAsync(Uri catalogueUrl, CancellationToken ct = default)
    {
        var data = await GetSignedAsync(catalogueUrl, ct);
        var catalogue = JsonSerializer.Deserialize<Catalogue>(data, Json);

        var entries = new List<AppListing>();
        // A catalogue that deserializes to null, or has no apps, yields an empty snapshot rather
        // than an error.
        foreach (var e in catalogue?.Apps ?? [])
        {
            var kind = Kinds.Of(e);

            // A website needs only an id, a name and an https address.
            if (kind == Kinds.Web) // just a link: no release, install key or program
            {
                if (string.IsNullOrWhiteSpace(e.Id) || string.IsNullOrWhiteSpace(e.Name) || !Kinds.IsHttps(e.Url))
                    Log.Write($"catalogue: skipped an incomplete website '{e.Id}'");
                else
                    entries.Add(new AppListing(e, null, null));
                continue;
            }

            var noInstaller = kind is Kinds.Skill or Kinds.Addin or Kinds.Plugin; // install folders work differently
            if (string.IsNullOrWhiteSpace(e.Id) || string.IsNullOrWhiteSpace(e.Name) ||
                string.IsNullOrWhiteSpace(e.Latest) ||
                (!noInstaller && (string.IsNullOrWhiteSpace(e.UninstallKey) || string.IsNullOrWhiteSpace(e.Exe))) ||
                (noInstaller && e.Id.IndexOfAny(['\\', '/', '.']) >= 0))
            {
                Log.Write($"catalogue: skipped an incomplete entry '{e.Id}'");
                continue;
            }
            entries.Add(await ReadReleaseAsync(e, ct));
        }

        // Links come back null when the catalogue has none; the caller decides whether to fall
        // back to Default.
        return new Snapshot(DateTime.Now, entries.ToArray(), catalogue?.Links?.Safe());
    }

    /// <summary>The details of one release, verified and checked for completeness.</summary>
    public async Task<ReleaseInfo> ReadReleaseAsync(Uri url, CancellationToken ct = default)
    {
        var data = await GetSignedAsync(url, ct);
        var release = JsonSerializer.Deserialize<ReleaseInfo>(data, Json);

        // A release is refused unless its version parses, its size is positive, it has a hash and
        // its file address is absolute and allowed.
        if (release is null || !Version.TryParse(release.Version, out _) || release.Size <= 0 ||
            string.IsNullOrWhiteSpace(release.Sha256) ||
            !Uri.TryCreate(release.File, UriKind.Absolute, out var file) || !Net.IsAllowed(file))
            throw new InvalidDataException($"{url} is incomplete.");

        return release;
    }

    private async Task<AppListing> ReadReleaseAsync(CatalogueEntry entry, CancellationToken ct)
    {
        // One unreadable or unsigned release only marks its own entry with a problem; the rest of
        // the catalogue still loads. Other exception types, and the caller's cancellation, still
        // propagate.
        try { return new AppListing(entry, await ReadReleaseAsync(new Uri(entry.Latest), ct), null); }
        catch (InvalidDataException) { return Problem(entry, "its update information is incomplete"); }
        catch (NotGenuineException e)
        {
            Log.Write(e.Message);
            return Problem(entry, "its update information is not genuine");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or UriFormatException
                                       || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Write($"{entry.Id}: {e.Message}");
            return Problem(entry, "its update information could not be read");
        }
    }

    private static AppListing Problem(CatalogueEntry entry, string why) =>
        new(entry, null, $"SynoFen cannot install or update it now: {why}.");

    private async Task<byte[]> GetSignedAsync(Uri url, CancellationToken ct)
    {
        Net.EnsureAllowed(url);
        var data = await http.GetByteArrayAsync(url, ct);
        // The signature sits beside the data at the same address plus ".sig"; the data is returned
        // only after it verifies, so nothing unsigned is ever parsed.
        var signature = await http.GetStringAsync(new Uri(url + ".sig"), ct);
        if (!Signing.Verify(data, signature, publicKeyPem)) throw new NotGenuineException(url);
        return data;
    }
}
