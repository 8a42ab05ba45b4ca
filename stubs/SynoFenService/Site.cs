// A stand-in for the SynoFen website and account service, not the real one: the site's files, made at start.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SynoFen.Core;

namespace SynoFen.Stubs;

/// <summary>
/// What the site serves, made from the plain files in <c>site/</c>: <c>catalogue.json</c> with its addresses
/// resolved against the service; per product, <c>&lt;id&gt;/release.json</c> (version, released, notes, file) and
/// either that file or, for a <c>.zip</c>, the <c>&lt;id&gt;/package/</c> folder zipped; icons (<c>*.png</c>).
/// Every JSON file has its <c>.sig</c> beside it, and <c>public.pem</c> is the key that checks them.
/// </summary>
public sealed class Site
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly ConcurrentDictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _privatePem;

    public string PublicPem { get; }

    public Site(string folder, Uri baseAddress)
    {
        (_privatePem, PublicPem) = Signing.NewKeyPair();
        _files["public.pem"] = Encoding.UTF8.GetBytes(PublicPem);
        string Name(string path) => Path.GetRelativePath(folder, path).Replace('\\', '/');

        foreach (var icon in Directory.GetFiles(folder, "*.png", SearchOption.AllDirectories))
            _files[Name(icon)] = File.ReadAllBytes(icon);

        foreach (var info in Directory.GetFiles(folder, "release.json", SearchOption.AllDirectories))
        {
            var home = Path.GetDirectoryName(info)!;
            var release = JsonSerializer.Deserialize<ReleaseInfo>(File.ReadAllBytes(info), Json)!;
            var bytes = release.File.EndsWith(".zip") ? Zip(Path.Combine(home, "package"))
                                                      : File.ReadAllBytes(Path.Combine(home, release.File));
            var file = Name(home) + "/" + release.File;
            _files[file] = bytes;
            Signed(Name(home) + "/latest.json", JsonSerializer.SerializeToUtf8Bytes(release with
            {
                File = new Uri(baseAddress, file).ToString(), Size = bytes.Length, Sha256 = Hex(bytes)
            }, Json));
        }

        var catalogue = JsonNode.Parse(File.ReadAllBytes(Path.Combine(folder, "catalogue.json")))!;
        foreach (var app in catalogue["apps"]!.AsArray().Select(a => a!))
        {
            if (app["latest"]?.GetValue<string>() is { } latest) app["latest"] = new Uri(baseAddress, latest).ToString();
            if (app["icon"]?.GetValue<string>() is { } icon && !Uri.IsWellFormedUriString(icon, UriKind.Absolute))
            {
                app["icon"] = new Uri(baseAddress, icon).ToString();
                app["iconSha256"] = Hex(_files[icon]);
            }
        }
        Signed("catalogue.json", JsonSerializer.SerializeToUtf8Bytes(catalogue, Json));
    }

    /// <summary>The bytes served at a path (relative to the service), or <c>null</c>.</summary>
    public byte[]? Get(string path) => _files.GetValueOrDefault(path.TrimStart('/'));

    /// <summary>For tests: from now on the file at this path or address carries a signature by another key.</summary>
    public void SignWithOtherKey(string pathOrAddress)
    {
        var path = Uri.TryCreate(pathOrAddress, UriKind.Absolute, out var u) ? u.AbsolutePath.TrimStart('/') : pathOrAddress;
        _files[path + ".sig"] = Encoding.UTF8.GetBytes(Signing.Sign(_files[path], Signing.NewKeyPair().PrivatePem));
    }

    private void Signed(string path, byte[] json)
    {
        _files[path] = json;
        _files[path + ".sig"] = Encoding.UTF8.GetBytes(Signing.Sign(json, _privatePem));
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static byte[] Zip(string folder)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
        return memory.ToArray();
    }
}
