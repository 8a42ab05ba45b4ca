using SynoFen.Stubs;

namespace SynoFen.Core.Tests;

/// <summary>The stand-in service on a free port of this PC, joined as the window joins the real one: SynoFen's own
/// client, the public key read from the service, and the account service at its base address.</summary>
public sealed class Service : IAsyncDisposable
{
    private Service(StandIn standIn, string publicPem) => (StandIn, PublicPem) = (standIn, publicPem);

    public StandIn StandIn { get; }
    public string PublicPem { get; }
    public HttpClient Http { get; } = Net.NewClient();
    public Uri Base => StandIn.Base;
    public Uri CatalogueUrl => new(Base, "catalogue.json");
    public CatalogueClient Catalogue => new(Http, PublicPem);
    public AccountClient NewAccount() => new(Http, Base);

    /// <summary>The code the service "sent" to an e-mail address (it writes it to its console).</summary>
    public string Code(string email) => StandIn.Accounts.LastCode(email) ?? throw new InvalidOperationException("no code sent");

    public static async Task<Service> StartAsync()
    {
        var standIn = await StandIn.StartAsync("--urls", "http://127.0.0.1:0");
        using var http = Net.NewClient();
        return new Service(standIn, await http.GetStringAsync(new Uri(standIn.Base, "public.pem")));
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await StandIn.DisposeAsync();
    }
}
