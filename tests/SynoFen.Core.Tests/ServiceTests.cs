using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SynoFen.Stubs;

namespace SynoFen.Core.Tests;

/// <summary>The catalogue, the account and the licences, read through SynoFen's clients from the stand-in service.</summary>
public class ServiceTests
{
    /// <summary>
    /// NewPassword also serves as the wrong password, because it is refused until a reset or change
    /// sets it.
    /// </summary>
    private const string Password = "first-Password-1", NewPassword = "second-Password-2";

    /// <summary>A new account, registered, confirmed with the code sent to it, and so signed in on this PC.</summary>
    private static async Task<(AccountClient Account, string Email)> SignedUp(Service s, string name = "Ada Field")
    {
        // The GUID in "N" form is 32 hex digits, so each call registers a distinct email.
        var email = $"ada.{Guid.NewGuid():N}@example.com";
        var account = s.NewAccount();
        await account.RegisterAsync(name, "Field Engineering", email, Password);
        await account.ConfirmAsync(email, s.Code(email), stay: false);
        return (account, email);
    }

    /// <summary>
    /// Returns a six-digit code that differs from the given one: "000000" gives "111111", and any
    /// other code gives "000000".
    /// </summary>
    private static string Other(string code) => code == "000000" ? "111111" : "000000";

    [Fact]
    public async Task Every_entry_of_the_catalogue_comes_with_its_signed_release()
    {
        // Declared before the service so that it is disposed after it, and the folder is not
        // deleted while the service runs.
        using var data = new TempData();
        await using var s = await Service.StartAsync();

        var snapshot = await s.Catalogue.FetchAsync(s.CatalogueUrl);

        // Both sides are sorted, so this passes when the catalogue holds exactly the kinds in
        // Kinds.All, in any order.
        Assert.Equal(Kinds.All.Order(), snapshot.Apps.Select(a => Kinds.Of(a.Entry)).Order());
        Assert.All(snapshot.Apps, a =>
        {
            Assert.Null(a.Problem);
            // Web entries, and only those, come without a release.
            Assert.Equal(Kinds.Of(a.Entry) == Kinds.Web, a.Release is null);
        });
        Assert.Equal("https://example.com/", snapshot.Links?.Website);
        var self = await s.Catalogue.ReadReleaseAsync(new Uri(s.Base, "synofen/latest.json"));
        Assert.StartsWith(s.Base.ToString(), self.File);
        // Only one entry carries an icon hash, and its icon must be fetched through IconCache.
        Assert.NotNull(await IconCache.GetAsync(s.Http, snapshot.Apps.Single(a => a.Entry.IconSha256 != null).Entry));
    }

    [Fact]
    public async Task Only_what_the_service_key_signed_is_believed()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        // A client given a freshly made public key rejects the whole catalogue, not just single
        // entries.
        await Assert.ThrowsAsync<NotGenuineException>(() =>
            new CatalogueClient(s.Http, Signing.NewKeyPair().PublicPem).FetchAsync(s.CatalogueUrl));

        var forged = (await s.Catalogue.FetchAsync(s.CatalogueUrl)).Apps.First(a => a.Release != null).Entry;
        // One release is re-signed with another key. The next fetch flags only that entry and
        // still lists every entry, as the final assertion checks.
        s.StandIn.Site.SignWithOtherKey(forged.Latest);
        var snapshot = await s.Catalogue.FetchAsync(s.CatalogueUrl);

        var bad = Assert.Single(snapshot.Apps, a => a.Problem != null);
        Assert.Equal(forged.Id, bad.Entry.Id);
        Assert.Null(bad.Release);
        Assert.Contains("not genuine", bad.Problem);
        Assert.Equal(Kinds.All.Length, snapshot.Apps.Length);
    }

    [Fact]
    public async Task A_check_saved_as_the_snapshot_loads_again_the_same()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var snapshot = await s.Catalogue.FetchAsync(s.CatalogueUrl);

        SnapshotCache.Save(snapshot);

        // Serialising both sides compares the saved and reloaded snapshots by content.
        Assert.Equal(JsonSerializer.Serialize(snapshot), JsonSerializer.Serialize(SnapshotCache.Load()));
    }

    [Fact]
    public async Task Registered_with_the_code_signed_in_out_and_in_again()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var email = $"ada.{Guid.NewGuid():N}@example.com";
        var account = s.NewAccount();

        // The padded name and null organisation show that the name is stored trimmed, as the
        // AccountInfo assertion below expects.
        await account.RegisterAsync(" Ada Field ", null, email, Password);
        Assert.False(account.SignedIn);
        // A wrong code is refused first, and the account stays able to confirm with the right one.
        var wrong = await Assert.ThrowsAsync<AccountException>(() => account.ConfirmAsync(email, Other(s.Code(email)), false));
        Assert.Equal(Accounts.WrongCode, wrong.Message);
        await account.ConfirmAsync(email, s.Code(email), stay: false);

        Assert.True(account.SignedIn);
        Assert.Equal(new AccountInfo("Ada Field", null, email), account.Account);
        // Signing in with stay: false keeps the session in memory only.
        Assert.False(File.Exists(AccountClient.TokenFile));
        // Registering the same email from a new client is refused as taken.
        var again = await Assert.ThrowsAsync<AccountException>(() => s.NewAccount().RegisterAsync("Ada", null, email, Password));
        Assert.Equal(Accounts.Taken, again.Message);

        await account.SignOutAsync();
        Assert.False(account.SignedIn);
        Assert.Null(account.Account);
        await account.SignInAsync(email, Password, stay: false);
        Assert.Equal("Ada Field", account.Account!.Name);
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_a_forgotten_one_reset_with_the_code()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var (_, email) = await SignedUp(s);
        var account = s.NewAccount();

        // NewPassword has not been set yet, so this sign-in must fail and leave the client signed
        // out.
        var refused = await Assert.ThrowsAsync<AccountException>(() => account.SignInAsync(email, NewPassword, false));
        Assert.Equal(Accounts.WrongSignIn, refused.Message);
        Assert.False(account.SignedIn);

        // ForgotAsync makes the service send a fresh code, which s.Code then returns. After the
        // reset, the old password no longer signs in.
        await account.ForgotAsync(email);
        await account.ResetAsync(email, s.Code(email), NewPassword);
        await Assert.ThrowsAsync<AccountException>(() => account.SignInAsync(email, Password, false));
        await account.SignInAsync(email, NewPassword, false);
        Assert.True(account.SignedIn);
    }

    [Fact]
    public async Task The_profile_is_saved_and_a_wrong_current_password_keeps_the_account_signed_in()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var (account, email) = await SignedUp(s);

        // The name is trimmed, and an organisation of only spaces is stored as null.
        await account.SaveProfileAsync(" Ada Stone ", "  ");
        Assert.Equal(new AccountInfo("Ada Stone", null, email), account.Account);

        // A wrong current password is refused with SignedOut false, so the session survives.
        var wrong = await Assert.ThrowsAsync<AccountException>(() => account.ChangePasswordAsync(NewPassword, NewPassword));
        Assert.Equal(Accounts.WrongPassword, wrong.Message);
        Assert.False(wrong.SignedOut);
        Assert.True(account.SignedIn);
        await account.ChangePasswordAsync(Password, NewPassword);

        await account.SignOutAsync();
        await account.SignInAsync(email, NewPassword, false);
        Assert.Equal("Ada Stone", account.Account!.Name);
    }

    [Fact]
    public async Task This_PC_signs_another_out_and_learns_when_it_was_signed_out_itself()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var (account, email) = await SignedUp(s);
        // Opens a second session for the same account on a PC with the id "drawing-office".
        await SignInElsewhere(s, email, "drawing-office");

        var pcs = await account.PcsAsync();
        // This PC is listed under Fingerprint.Value. The other PC's name is its id upper-cased by
        // SignInElsewhere.
        Assert.Equal(Fingerprint.Value, Assert.Single(pcs, p => p.ThisPc).Id);
        Assert.Equal("DRAWING-OFFICE", Assert.Single(pcs, p => p.Id == "drawing-office").Name);

        // Signing out another PC leaves only this PC's session.
        await account.SignOutAsync("drawing-office");
        Assert.True(account.SignedIn);
        Assert.Equal([Fingerprint.Value], (await account.PcsAsync()).Select(p => p.Id));

        // The other PC's token signs out this PC through a raw request. This client's next call
        // then fails with SignedOut and clears SignedIn.
        using var signOutHere = new HttpRequestMessage(HttpMethod.Post, new Uri(s.Base, "api/account/signout"))
            { Content = JsonContent.Create(new { pc = Fingerprint.Value }) };
        signOutHere.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await SignInElsewhere(s, email, "site-laptop"));
        (await s.Http.SendAsync(signOutHere)).EnsureSuccessStatusCode();
        var ended = await Assert.ThrowsAsync<AccountException>(() => account.PcsAsync());
        Assert.True(ended.SignedOut);
        Assert.False(account.SignedIn);
    }

    /// <summary>Signs in from another PC, asking the service directly (AccountClient always tells this PC's
    /// fingerprint); the answer is that session's token.</summary>
    private static async Task<string> SignInElsewhere(Service s, string email, string pcId)
    {
        // The PC name is the id upper-cased, so "drawing-office" is listed as "DRAWING-OFFICE".
        using var answer = await s.Http.PostAsJsonAsync(new Uri(s.Base, "api/account/signin"),
            new { email, password = Password, pc = new { name = pcId.ToUpperInvariant(), id = pcId } });
        answer.EnsureSuccessStatusCode();
        // GetProperty throws if the answer has no "token" field.
        return (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task The_account_is_deleted_only_with_its_password()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var (account, email) = await SignedUp(s);

        // A wrong password refuses the deletion and keeps the session.
        var wrong = await Assert.ThrowsAsync<AccountException>(() => account.DeleteAccountAsync(NewPassword));
        Assert.Equal(Accounts.WrongPassword, wrong.Message);
        Assert.True(account.SignedIn);

        await account.DeleteAccountAsync(Password);
        Assert.False(account.SignedIn);
        // After deletion, signing in gives the same message as wrong credentials.
        var gone = await Assert.ThrowsAsync<AccountException>(() => account.SignInAsync(email, Password, false));
        Assert.Equal(Accounts.WrongSignIn, gone.Message);
    }

    [Fact]
    public async Task No_licence_is_listed_and_a_key_or_trial_is_refused_without_a_lease()
    {
        using var data = new TempData();
        await using var s = await Service.StartAsync();
        var (account, _) = await SignedUp(s);
        // The lease path sits in a new folder under LocalApplicationData, outside TempData. The
        // last assertion checks that this folder is never created.
        var leaseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "synofen-test-" + Guid.NewGuid().ToString("N"), "licence.dat");
        var entry = (await s.Catalogue.FetchAsync(s.CatalogueUrl)).Apps.Select(a => a.Entry)
            .First(e => e.ProductId != null) with { LicenceFile = leaseFile };
        Assert.Equal(leaseFile, LeaseFile.For(entry));

        var list = await account.LicencesAsync();
        Assert.Empty(list.Licences);
        Assert.Empty(list.Trials);
        Assert.Empty(list.TrialsUsed);

        var key = await Assert.ThrowsAsync<AccountException>(() => account.ClaimKeyAsync("abcd-1234-efgh", [entry]));
        Assert.Equal(Accounts.NoKey, key.Message);
        var trial = await Assert.ThrowsAsync<AccountException>(() => account.StartTrialAsync(entry.ProductId, [entry]));
        Assert.Equal(Accounts.NoTrial, trial.Message);
        // This licence is built locally and was never issued, so freeing one of its PCs is refused
        // as NoLicence.
        var licence = new Licence("lic-1", entry.ProductId!, entry.Name, "abcd-1234-efgh", "licence", "active", 2, 2, false, null, null);
        var free = await Assert.ThrowsAsync<AccountException>(() =>
            account.FreePcAsync(licence, new LicencePc("pc-2", "Other PC", false, "2026-01-01", "2026-01-02")));
        Assert.Equal(Accounts.NoLicence, free.Message);

        Assert.True(account.SignedIn);
        Assert.False(Directory.Exists(Path.GetDirectoryName(leaseFile)));
    }
}
