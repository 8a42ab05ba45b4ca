namespace SynoFen.Core;

/// <summary>Which addresses SynoFen asks, and the client it asks them with.</summary>
public static class Net
{
    /// <summary>An absolute https address, or an address on this PC (a stand-in).</summary>
    public static bool IsAllowed(Uri url) =>
        url.IsAbsoluteUri && (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback));

    /// <summary>Refuses an address that is not allowed, as a request that did not reach it.</summary>
    public static void EnsureAllowed(Uri url)
    {
        if (!IsAllowed(url)) throw new HttpRequestException($"{url} is not an https address, so SynoFen did not ask it.");
    }

    /// <summary>The client for the website: named after SynoFen, and patient enough for a large download.</summary>
    public static HttpClient NewClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SynoFen/" + Config.Version);
        return http;
    }
}
