// A stand-in for the SynoFen website and account service, not the real one: accounts kept in memory only, codes
// written to the console instead of e-mailed, and a licence server that always refuses.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using SynoFen.Core;

namespace SynoFen.Stubs;

/// <summary>The account service under <c>api/</c>, as SynoFen's AccountClient asks it.</summary>
public sealed class Accounts
{
    public const string SignInFirst = "Sign in first.";
    public const string WrongSignIn = "The e-mail or password is not right.";
    public const string WrongCode = "That code is not right. Use the newest code sent to the e-mail.";
    public const string Taken = "An account with this e-mail already exists. Sign in, or reset its password.";
    public const string WrongPassword = "The password is not right.";
    public const string NoKey = "This licence key is not known. (This stand-in grants no licences.)";
    public const string NoTrial = "No trial can be started. (This stand-in grants no trials.)";
    public const string NoLicence = "This licence is not known. (This stand-in holds no licences.)";

    public sealed record Pc(string? Name, string? Id);
    public sealed record Request(string? Name, string? Company, string? Email, string? Password, string? Current,
        string? Code, Pc? Pc);
    public sealed record SignOut(string? Pc);

    private sealed class Member
    {
        public required string Email;
        public string Name = "";
        public string? Company;
        public byte[] Salt = [], Hash = [];
        public bool Confirmed;
        public string? Code;        // the code last sent: to confirm the account, or to reset its password
    }

    private sealed record Seat(string Email, string PcId, string PcName, DateTime Since)
    {
        public DateTime LastUsed { get; set; } = Since;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Member> _members = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Seat> _seats = new();   // by token
    private readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The last code "sent" to an e-mail address (as written to the console).</summary>
    public string? LastCode(string email) { lock (_gate) return _codes.GetValueOrDefault(email.Trim()); }

    public void Map(WebApplication app)
    {
        On(app, "POST", "api/account/register", (_, r) =>
        {
            var email = r.Email?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(r.Name) || !email.Contains('@')) return No(400, "Give a name and an e-mail address.");
            if (PasswordRule.Problem(r.Password ?? "", r.Password ?? "", email) is { } problem) return No(400, problem);
            if (_members.TryGetValue(email, out var known) && known.Confirmed) return No(409, Taken);
            var m = new Member { Email = email, Name = r.Name.Trim(), Company = Blank(r.Company) };
            SetPassword(m, r.Password!);
            _members[email] = m;
            Send(m, "confirm the account");
            return Results.NoContent();
        });
        On(app, "POST", "api/account/confirm", (_, r) =>
        {
            if (Find(r.Email) is not { Confirmed: false } m || !Matches(m, r.Code)) return No(400, WrongCode);
            m.Confirmed = true;
            return Open(m, r.Pc);
        });
        On(app, "POST", "api/account/signin", (_, r) =>
            Find(r.Email) is { } m && Verify(m, r.Password)
                ? m.Confirmed ? Open(m, r.Pc) : No(403, "Confirm the e-mail first, with the code sent to it.")
                : No(401, WrongSignIn));
        On(app, "POST", "api/account/forgot", (_, r) =>
        {
            if (Find(r.Email) is { } m) Send(m, "reset the password");
            return Results.NoContent();     // the same answer either way: it does not tell who has an account
        });
        On(app, "POST", "api/account/reset", (_, r) =>
        {
            if (Find(r.Email) is not { } m || !Matches(m, r.Code)) return No(400, WrongCode);
            if (PasswordRule.Problem(r.Password ?? "", r.Password ?? "", m.Email) is { } problem) return No(400, problem);
            SetPassword(m, r.Password!);
            m.Confirmed = true;
            End(s => s.Email == m.Email);
            return Results.NoContent();
        });

        Signed(app, "GET", "api/account", (_, m, _) => Results.Json(Info(m)));
        Signed(app, "PUT", "api/account", (r, m, _) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return No(400, "Give a name.");
            (m.Name, m.Company) = (r.Name.Trim(), Blank(r.Company));
            return Results.Json(Info(m));
        });
        Signed(app, "POST", "api/account/password", (r, m, _) =>
        {
            if (!Verify(m, r.Current)) return No(401, WrongPassword);
            if (PasswordRule.Problem(r.Password ?? "", r.Password ?? "", m.Email) is { } problem) return No(400, problem);
            SetPassword(m, r.Password!);
            return Results.NoContent();
        });
        Signed(app, "GET", "api/account/pcs", (_, m, c) => Results.Json(_seats.Values.Where(s => s.Email == m.Email)
            .Select(s => new PcSession(s.PcId, s.PcName, s.PcId == c.Request.Headers["X-SynoFen-PC"].ToString(),
                                       $"{s.Since:yyyy-MM-dd HH:mm}", $"{s.LastUsed:yyyy-MM-dd HH:mm}"))));
        On<SignOut>(app, "POST", "api/account/signout", (c, r) => WithSeat(c, (token, _, m) =>
        {
            var ended = r?.Pc is { } pc ? End(s => s.Email == m.Email && s.PcId == pc) : _seats.Remove(token) ? 1 : 0;
            return ended == 0 ? No(404, "That PC is not signed in.") : Results.NoContent();
        }));
        Signed(app, "POST", "api/account/delete", (r, m, _) =>
        {
            if (!Verify(m, r.Password)) return No(401, WrongPassword);
            _members.Remove(m.Email);
            End(s => s.Email == m.Email);
            return Results.NoContent();
        });

        // The licence server's stand-in: it lists nothing and grants nothing.
        Signed(app, "GET", "api/licences", (_, _, _) => Results.Json(new LicenceList([], [], [])));
        Signed(app, "POST", "api/licences/claim", (_, _, _) => No(403, NoKey));
        Signed(app, "POST", "api/trials", (_, _, _) => No(403, NoTrial));
        Signed(app, "POST", "api/licences/{id}/activate", (_, _, _) => No(403, NoLicence));
        // This PC's release sends an empty body, another PC's `{ "pc": "<pc id>" }`: both are refused alike.
        On<JsonObject>(app, "POST", "api/licences/{id}/release", (c, _) => WithSeat(c, (_, _, _) => No(403, NoLicence)));
        Signed(app, "GET", "api/licences/{id}/pcs", (_, _, _) => No(404, NoLicence));
    }

    /// <summary>A route whose JSON body (if any) is read first; the answer is made under the lock.</summary>
    private void On<T>(WebApplication app, string method, string path, Func<HttpContext, T?, IResult> answer) where T : class =>
        app.MapMethods(path, [method], async (HttpContext c) =>
        {
            T? body = null;
            if (c.Request.HasJsonContentType())
                try { body = await c.Request.ReadFromJsonAsync<T>(); }
                catch (JsonException) { return No(400, "The request is not understood."); }
            lock (_gate) return answer(c, body);
        });

    private void On(WebApplication app, string method, string path, Func<HttpContext, Request, IResult> answer) =>
        On<Request>(app, method, path, (c, r) => answer(c, r ?? new Request(null, null, null, null, null, null, null)));

    private void Signed(WebApplication app, string method, string path, Func<Request, Member, HttpContext, IResult> answer) =>
        On(app, method, path, (c, r) => WithSeat(c, (_, _, m) => answer(r, m, c)));

    /// <summary>The session the bearer token names, or a 401.</summary>
    private IResult WithSeat(HttpContext c, Func<string, Seat, Member, IResult> answer)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : "";
        if (!_seats.TryGetValue(token, out var seat) || !_members.TryGetValue(seat.Email, out var m)) return No(401, SignInFirst);
        seat.LastUsed = DateTime.Now;
        return answer(token, seat, m);
    }

    /// <summary>A new session for this PC, replacing the account's earlier one there.</summary>
    private IResult Open(Member m, Pc? pc)
    {
        if (string.IsNullOrWhiteSpace(pc?.Id)) return No(400, "Tell which PC this is.");
        End(s => s.Email == m.Email && s.PcId == pc.Id);
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        _seats[token] = new Seat(m.Email, pc.Id, string.IsNullOrWhiteSpace(pc.Name) ? "PC" : pc.Name.Trim(), DateTime.Now);
        return Results.Json(new { token, account = Info(m) });
    }

    /// <summary>Ends the sessions that match; how many ended.</summary>
    private int End(Func<Seat, bool> which)
    {
        var ending = _seats.Where(s => which(s.Value)).Select(s => s.Key).ToList();
        ending.ForEach(t => _seats.Remove(t));
        return ending.Count;
    }

    private Member? Find(string? email) => _members.GetValueOrDefault(email?.Trim() ?? "");

    private void Send(Member m, string why)
    {
        m.Code = _codes[m.Email] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        Console.WriteLine($"SynoFen stand-in: the code to {why} for {m.Email} is {m.Code}");
    }

    private static bool Matches(Member m, string? code)
    {
        if (m.Code == null || code?.Trim() != m.Code) return false;
        m.Code = null;                   // a code works once
        return true;
    }

    private static void SetPassword(Member m, string password)
    {
        m.Salt = RandomNumberGenerator.GetBytes(16);
        m.Hash = Rfc2898DeriveBytes.Pbkdf2(password, m.Salt, 10_000, HashAlgorithmName.SHA256, 32);
    }

    private static bool Verify(Member m, string? password) => password != null &&
        CryptographicOperations.FixedTimeEquals(m.Hash, Rfc2898DeriveBytes.Pbkdf2(password, m.Salt, 10_000, HashAlgorithmName.SHA256, 32));

    private static AccountInfo Info(Member m) => new(m.Name, m.Company, m.Email);

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static IResult No(int status, string message) => Results.Json(new { message }, statusCode: status);
}
