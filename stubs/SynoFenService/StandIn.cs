// A stand-in for the SynoFen website and account service, not the real one: the site, accounts kept in memory,
// and a licence server that always refuses, on this PC only.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SynoFen.Stubs;

/// <summary>The stand-in, started on a loopback address (port 0 picks a free one).</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private Site? _site;

    private StandIn(WebApplication app) => _app = app;

    /// <summary>The address it answers on, ending in "/".</summary>
    public Uri Base { get; private set; } = null!;

    /// <summary>The catalogue, releases and packages, signed with a key made at start.</summary>
    public Site Site => _site!;

    public Accounts Accounts { get; } = new();

    /// <summary>Starts it with the usual host arguments, e.g. <c>--urls http://127.0.0.1:5080</c> (the default).</summary>
    public static async Task<StandIn> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var urls = builder.Configuration["urls"] is { Length: > 0 } given ? given : "http://127.0.0.1:5080";
        if (!urls.Split(';').All(Loopback))
            throw new ArgumentException($"The stand-in listens on this PC only, e.g. http://127.0.0.1:5080 (not {urls}).");
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var app = builder.Build();
        var service = new StandIn(app);
        service.Accounts.Map(app);
        app.MapGet("/{**path}", (string? path) =>
            service._site?.Get(path ?? "") is { } file ? Results.Bytes(file, TypeOf(path!)) : Results.NotFound());

        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        if (bound.Count == 0 || !bound.All(Loopback))
        {
            await app.DisposeAsync();
            throw new InvalidOperationException("The stand-in was bound beyond this PC, so it stopped: " + string.Join(", ", bound));
        }
        service.Base = new Uri(bound.First().TrimEnd('/') + "/");
        service._site = new Site(Path.Combine(AppContext.BaseDirectory, "site"), service.Base);
        Console.WriteLine($"SynoFen stand-in (not the real service) at {service.Base}; its public key: {service.Base}public.pem");
        return service;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private static bool Loopback(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsLoopback;

    private static string TypeOf(string path) => Path.GetExtension(path) switch
    {
        ".json" => "application/json",
        ".png" => "image/png",
        ".sig" or ".pem" => "text/plain",
        _ => "application/octet-stream"
    };
}
