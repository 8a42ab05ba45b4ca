/*
 * Talks to the SynoFen licence service for sign-in, account upkeep and licence seats, and writes
 * the leases it grants to disk for the applications. Every call goes through SendAsync. It
 * resolves the path against the service base and attaches the bearer token when one is held, plus
 * this PC's fingerprint header. It also turns network failures and refusals into AccountException.
 * The token lives in _token and, when the user chose to stay signed in, in a DPAPI-protected file
 * that ResumeAsync reads later. Fingerprint supplies the PC identity, and LeaseFile decides where
 * a granted lease may be written.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SynoFen.Core;

/// <summary>The account on the SynoFen service, and what the signed-in account may use.</summary>
public sealed class AccountClient
{
    private readonly HttpClient _http;
    private readonly Uri _serviceBase;
    /// <summary>
    /// Null means signed out; StartAsync and ResumeAsync set it, Forget clears it, and SendAsync
    /// reads it for the Authorization header.
    /// </summary>
    private string? _token;

    public AccountClient(HttpClient http, Uri serviceBase) { _http = http; _serviceBase = serviceBase; }

    public AccountInfo? Account { get; private set; }

    public bool SignedIn => _token != null;

    public static string TokenFile => Path.Combine(Config.DataFolder, "account.dat");

    /// <summary>Signs back in with a token saved earlier. The answer is whether there is a token and the
    /// service still accepts it.</summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        var token = ReadToken();
        if (token == null) return false;
        // Set before the request so SendAsync sends it as the bearer token; the service's answer
        // to GET api/account is what shows it is still valid.
        _token = token;
        // A signed-out refusal returns false with the saved file deleted; any other failure, such
        // as no network, throws with the token still in memory, so SignedIn stays true.
        try { Account = await SendAsync<AccountInfo>(HttpMethod.Get, "api/account", null, ct); return true; }
        catch (AccountException ex) when (ex.SignedOut) { Forget(); return false; }
    }

    // --- signed out --------------------------------------------------------------------------------------

    public Task SignInAsync(string email, string password, bool stay, CancellationToken ct = default) =>
        StartAsync("api/account/signin", new { email = email.Trim(), password, pc = ThisPc() }, stay, ct);

    /// <summary>Sends the account its confirmation code.</summary>
    public Task RegisterAsync(string name, string? company, string email, string password,
        CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "api/account/register",
            new { name = name.Trim(), company = string.IsNullOrWhiteSpace(company) ? null : company.Trim(), email = email.Trim(), password }, ct);

    /// <summary>
    /// Exchanges the code sent after RegisterAsync for a session, the same way sign-in does, with
    /// this PC's name and fingerprint attached.
    /// </summary>
    public Task ConfirmAsync(string email, string code, bool stay, CancellationToken ct = default) =>
        StartAsync("api/account/confirm", new { email = email.Trim(), code = code.Trim(), pc = ThisPc() }, stay, ct);

    public Task ForgotAsync(string email, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "api/account/forgot", new { email = email.Trim() }, ct);

    /// <summary>
    /// Email and code are trimmed but the new password is sent as typed, so leading or trailing
    /// spaces in it count.
    /// </summary>
    public Task ResetAsync(string email, string code, string password, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "api/account/reset",
            new { email = email.Trim(), code = code.Trim(), password }, ct);

    // --- signed in ---------------------------------------------------------------------------------------

    public async Task SaveProfileAsync(string name, string? company, CancellationToken ct = default)
    {
        // The service's reply replaces Account; a 204 answer would leave Account null, since
        // SendAsync returns null for no content.
        Account = await SendAsync<AccountInfo>(HttpMethod.Put, "api/account",
            new { name = name.Trim(), company = string.IsNullOrWhiteSpace(company) ? null : company.Trim() }, ct);
    }

    /// <summary>
    /// A 401 here does not sign out: SendAsync exempts paths ending in /password, so the refusal
    /// surfaces as the service's message and the session is kept.
    /// </summary>
    public Task ChangePasswordAsync(string current, string next, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "api/account/password", new { current, password = next }, ct);

    /// <summary>
    /// An empty or 204 answer becomes an empty array, so callers never get null.
    /// </summary>
    public async Task<PcSession[]> PcsAsync(CancellationToken ct = default) =>
        await SendAsync<PcSession[]>(HttpMethod.Get, "api/account/pcs", null, ct) ?? [];

    /// <summary>Signs out here, or on another PC of the account when <paramref name="pcId"/> names one.</summary>
    public async Task SignOutAsync(string? pcId = null, CancellationToken ct = default)
    {
        // With pcId set, only that other PC is signed out and this session stays; with none, the
        // request goes without a body and the local token is dropped. Forget runs only after the
        // service accepts, so a failed request leaves this PC signed in.
        if (_token == null || pcId != null)
        {
            await SendAsync<object>(HttpMethod.Post, "api/account/signout",
                pcId == null ? null : new { pc = pcId }, ct);
            if (pcId == null) Forget();
        }
        else
        {
            await SendAsync<object>(HttpMethod.Post, "api/account/signout", null, ct);
            Forget();
        }
    }

    public async Task DeleteAccountAsync(string password, CancellationToken ct = default)
    {
        // Forget runs only once the service confirms; a 401 here is reported without signing out,
        // as for the password change.
        await SendAsync<object>(HttpMethod.Post, "api/account/delete", new { password }, ct);
        Forget();
    }

    // --- the catalogue and its licences ------------------------------------------------------------------

    public async Task<LicenceList> LicencesAsync(CancellationToken ct = default) =>
        await SendAsync<LicenceList>(HttpMethod.Get, "api/licences", null, ct)
        ?? new LicenceList([], [], []);

    /// <summary>
    /// The key is trimmed and upper-cased before sending, e.g. " ab12-cd34 " becomes "AB12-CD34".
    /// </summary>
    public Task<Licence> ClaimKeyAsync(string key, CatalogueEntry[] apps, CancellationToken ct = default) =>
        GrantAsync("api/licences/claim", new { key = key.Trim().ToUpperInvariant() }, apps, ct);

    public Task<Licence> ActivateAsync(string licenceId, CatalogueEntry[] apps, CancellationToken ct = default) =>
        GrantAsync("api/licences/" + Uri.EscapeDataString(licenceId) + "/activate", new { }, apps, ct);

    public Task<Licence> StartTrialAsync(string productId, CatalogueEntry[] apps, CancellationToken ct = default) =>
        GrantAsync("api/trials", new { productId }, apps, ct);

    /// <summary>Gives this computer's seat back and removes the lease files of the apps the licence covers,
    /// leaving the account signed in.</summary>
    public async Task ReleaseAsync(Licence licence, CatalogueEntry[] apps, CancellationToken ct = default)
    {
        // The seat is released on the service first; if that throws, no lease file is removed.
        await SendAsync<object>(HttpMethod.Post, "api/licences/" + Uri.EscapeDataString(licence.Id) + "/release",
            new { }, ct);
        // Only entries with a product id that the licence covers lose their lease file; entries
        // with no allowed lease path get null from LeaseFile.For and are skipped.
        foreach (var entry in apps.Where(a => a.ProductId != null && Licensing.Covers(licence, a.ProductId!)))
        {
            var file = LeaseFile.For(entry);
            if (file != null && File.Exists(file)) File.Delete(file);
        }
        Log.Write(licence.ProductName + ": this PC freed");
    }

    public async Task<LicencePc[]> PcsOfAsync(string licenceId, CancellationToken ct = default) =>
        await SendAsync<LicencePc[]>(HttpMethod.Get, "api/licences/" + Uri.EscapeDataString(licenceId) + "/pcs", null, ct)
        ?? [];

    /// <summary>Frees <paramref name="pc"/>'s seat.</summary>
    public async Task FreePcAsync(Licence licence, LicencePc pc, CancellationToken ct = default)
    {
        // Same release endpoint as ReleaseAsync but naming another PC in the body, so no local
        // lease file is touched.
        await SendAsync<object>(HttpMethod.Post, "api/licences/" + Uri.EscapeDataString(licence.Id) + "/release",
            new { pc = pc.Id }, ct);
        Log.Write(licence.ProductName + ": " + pc.Name + " freed");
    }

    private async Task<Licence> GrantAsync(string path, object body, CatalogueEntry[] apps, CancellationToken ct)
    {
        // A 204 or empty body gives null, which becomes an error because a grant must carry a
        // licence.
        var granted = await SendAsync<Granted>(HttpMethod.Post, path, body, ct)
                      ?? throw new AccountException("The licence service sent an empty answer. Try again later.");
        Log.Write(granted.Licence.ProductName + ": licence " + granted.Licence.Key + " active on this PC");
        // The single lease goes to the first catalogue entry with its product id; if none matches,
        // the null entry reaches LeaseFile.Write, which only logs that no file was written.
        if (granted.Lease is { } lease)
            LeaseFile.Write(apps.FirstOrDefault(a => a.ProductId == lease.ProductId)!, lease);
        // Each further lease is written for its own product; leases with no catalogue entry here
        // are skipped.
        foreach (var each in granted.Leases ?? [])
        {
            var entry = apps.FirstOrDefault(a => a.ProductId == each.ProductId);
            if (entry != null) LeaseFile.Write(entry, each);
        }
        return granted.Licence;
    }

    private async Task StartAsync(string path, object body, bool stay, CancellationToken ct)
    {
        var session = await SendAsync<Session>(HttpMethod.Post, path, body, ct)
                      ?? throw new AccountException("The licence service sent an empty answer. Try again later.");
        _token = session.Token;
        Account = session.Account;
        // Without stay, an older saved token is deleted so the next ResumeAsync cannot bring back
        // a previous session.
        if (stay) SaveToken(session.Token);
        else DeleteToken();
        Log.Write("signed in as " + session.Account.Email + (stay ? ", kept on this PC" : ""));
    }

    private void Forget()
    {
        // Memory is cleared before the file, so SignedIn is false even if the delete fails.
        _token = null;
        Account = null;
        DeleteToken();
        Log.Write("signed out on this PC");
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct) where T : class
    {
        var address = new Uri(_serviceBase, path);
        Net.EnsureAllowed(address);
        using var request = new HttpRequestMessage(method, address);
        if (body != null) request.Content = JsonContent.Create(body, options: CatalogueClient.Json);
        // Sent only while a token is held; sign-in, registration and reset calls go without it.
        if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        request.Headers.Add("X-SynoFen-PC", Fingerprint.Value);

        HttpResponseMessage response;
        // Timeouts, cancellation and connection errors all become one AccountException that is not
        // a sign-out.
        try { response = await _http.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Write("licence service: " + ex.Message);
            throw new AccountException("The licence service could not be reached. Check the internet connection and try again.");
        }
        using (response)
        {
            // For T of object the body is never read, so callers that only need success get null;
            // a 204 also gives null for any T.
            if (response.IsSuccessStatusCode)
                return response.StatusCode == System.Net.HttpStatusCode.NoContent || typeof(T) == typeof(object)
                    ? null
                    : await response.Content.ReadFromJsonAsync<T>(CatalogueClient.Json, ct);

            string? message = null;
            // A refusal body that is not JSON leaves message null, and the status code is shown
            // instead.
            try { message = (await response.Content.ReadFromJsonAsync<Refusal>(CatalogueClient.Json, ct))?.Message; }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
            Log.Write($"licence service: {(int)response.StatusCode} on {path}{(message == null ? "" : ": " + message)}");

            // Only a 401 while holding a token counts as signed out. Paths ending in /password or
            // /delete are excluded: both send the user's password, and a 401 from them keeps the
            // session.
            bool signedOut = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                             && _token != null && !path.EndsWith("/password") && !path.EndsWith("/delete");
            // The session is dropped before throwing, so the saved token is gone by the time
            // callers see the exception.
            if (signedOut) Forget();
            throw new AccountException(signedOut
                    ? "You were signed out. Sign in again."
                    : message ?? $"The licence service refused ({(int)response.StatusCode}). Try again later.",
                signedOut);
        }
    }

    private sealed record Refusal(string? Message);

    private static object ThisPc() => new { name = Environment.MachineName, id = Fingerprint.Value };

    /// <summary>
    /// The token file only unprotects with these same bytes under the same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = "SynoFen account token"u8.ToArray();

    private static string? ReadToken()
    {
        // A missing file, no access, or data protected for another user or machine all give null,
        // which ResumeAsync treats as not signed in.
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    private static void SaveToken(string token)
    {
        Directory.CreateDirectory(Config.DataFolder);
        File.WriteAllBytes(TokenFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
    }

    private static void DeleteToken()
    {
        // File.Delete does not throw for a missing file; locked or denied files are ignored so
        // sign-out still completes in memory.
        try { File.Delete(TokenFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>A stable identity for this PC, for the seat count. The registry's machine GUID, hashed: the raw
/// GUID stays on the machine.</summary>
public static class Fingerprint
{
    /// <summary>
    /// Computed once per process on first use, so every request carries the same value.
    /// </summary>
    public static string Value { get; } = Compute();

    private static string Compute()
    {
        string basis;
        try
        {
            // The 64-bit view is opened so a 32-bit process reads the same MachineGuid as a 64-bit
            // one.
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            basis = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException
                                   or PlatformNotSupportedException)
        {
            // This fallback changes if the PC is renamed, which changes the fingerprint too.
            basis = Environment.MachineName;
        }
        // SHA-256 of "synofen|" plus the basis, as 64 lowercase hex characters; the GUID itself is
        // never sent.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("synofen|" + basis))).ToLowerInvariant();
    }
}

/// <summary>Where a licence lease is written for an application to read.</summary>
public static class LeaseFile
{
    /// <summary>Where this product's lease goes, or <c>null</c> when the catalogue does not say or names a
    /// place outside the user's local application data folder.</summary>
    public static string? For(CatalogueEntry entry)
    {
        var raw = entry?.LicenceFile;
        // A null entry and a null or empty LicenceFile all give null.
        if (raw is not { Length: > 0 }) return null;
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Variables are expanded and .. segments resolved before the check, e.g.
        // %LOCALAPPDATA%\App\..\..\x resolves outside the folder and gives null.
        var anywhere = Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw));
        // The separator is appended so a sibling such as ...\AppData\LocalX is not taken as inside
        // ...\AppData\Local; the folder itself is rejected too.
        return anywhere.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? anywhere : null;
    }

    /// <summary>Writes the lease, protected for the current user, to this product's licence file.</summary>
    public static void Write(CatalogueEntry entry, Lease lease)
    {
        var file = For(entry);
        if (file == null)
        {
            Log.Write(lease.ProductId + ": the lease was not written here (no licence file in the catalogue); "
                      + "the application asks the service itself");
            return;
        }
        // An invalid base64 lease throws here, before any file is touched.
        var bytes = Convert.FromBase64String(lease.File);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Written under a .tmp name and then moved over the licence file, so the file is replaced
        // only once the whole protected lease is on disk.
        File.WriteAllBytes(file + ".tmp",
            ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        File.Move(file + ".tmp", file, true);
        Log.Write(entry.Name + ": licence written for this PC");
    }
}
