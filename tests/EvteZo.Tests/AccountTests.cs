/*
 * End-to-end tests of sign-in and account self-service, run through HTTP clients against the
 * shared TestApp host. They cover two-factor setup and login, recovery codes, profile changes,
 * password reset by mail and club self-registration. Mails are caught by a netDumbster SMTP server
 * and read back with the Account helpers, which scrape keys, codes and links out of HTML. A second
 * fixture subclasses TestApp with the platform admin's two-factor bypass switched on and checks
 * that the bypass and the SMTP-dependent pages behave as expected.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using netDumbster.smtp;

namespace EvteZo.Tests;

/// <summary>Two-factor sign-in, «Mein Konto», password reset and club self-registration.</summary>
public class AccountTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>
    /// Runs in one sequence on a single club admin. A wrong setup code is refused, enabling returns
    /// ten recovery codes, a password-only login stops at the code step, a recovery code works
    /// once, and finally the codes are regenerated and two-factor is disabled, which both require
    /// the password.
    /// </summary>
    [Fact]
    public async Task Two_factor_setup_then_login_needs_the_code_and_a_recovery_code_works_once()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // A wrong code at setup leaves two-factor off, so EnableTwoFactorAsync can still find the
        // setup form and its key on the next line.
        var wrong = await browser.Submit("/Account", "/Account/EnableTwoFactor", ("Code", "12345"));
        Assert.Contains("Der Code stimmt nicht", await wrong.Content.ReadAsStringAsync());
        var (key, codes) = await Account.EnableTwoFactorAsync(browser);
        Assert.Equal(10, codes.Count);

        // Password alone is not enough any more; the second step asks for the app's code.
        var guest = app.Browser();
        // A fresh client is used so the admin session in browser stays signed in for the
        // regenerate and disable steps at the end.
        Assert.StartsWith("/Account/LoginTwoFactor", (await Account.LoginAsync(guest, club.AdminEmail, Seed.Password)).Location());
        // Between the password step and the code step the user is not signed in, so the admin page
        // only answers with a redirect.
        Assert.Equal(HttpStatusCode.Redirect, (await guest.GetAsync("/Admin/Events")).StatusCode);
        var badCode = await guest.Submit("/Account/LoginTwoFactor", "/Account/LoginTwoFactor", ("Code", "12345"));
        Assert.Contains("Der Code stimmt nicht", await badCode.Content.ReadAsStringAsync());
        // The code is computed from the key scraped during setup, so the server accepts it as the
        // current TOTP value.
        var code = await guest.Submit("/Account/LoginTwoFactor", "/Account/LoginTwoFactor", ("Code", Account.Totp(key)));
        Assert.Equal("/Admin", code.Location());
        Assert.Contains("Anlässe", await guest.Page("/Admin/Events"));

        // A recovery code (any case) signs in once.
        var first = app.Browser();
        await Account.LoginAsync(first, club.AdminEmail, Seed.Password);
        Assert.Contains("/Account/LoginRecoveryCode", await first.Page("/Account/LoginTwoFactor?rememberMe=False"));
        // The code is sent in lower case, which shows that recovery codes are matched without
        // regard to case.
        var recovery = await first.Submit("/Account/LoginRecoveryCode", "/Account/LoginRecoveryCode", ("Code", codes[0].ToLowerInvariant()));
        Assert.Equal("/Admin", recovery.Location());
        // One of the ten codes is used up, so the banner counts 10 − 1 = 9.
        Assert.Contains("noch 9 Codes", await first.Page("/Admin/Events"));
        var again = app.Browser();
        await Account.LoginAsync(again, club.AdminEmail, Seed.Password);
        // The same code, now in its original case, is refused as already used.
        var used = await again.Submit("/Account/LoginRecoveryCode", "/Account/LoginRecoveryCode", ("Code", codes[0]));
        Assert.Contains("bereits verbraucht", await used.Content.ReadAsStringAsync());

        // Regenerating and disabling want the password; new codes replace the old ones.
        var account = await browser.Page("/Account?tab=2fa");
        // The tab shows the remaining count, and with two-factor active the shared-key element
        // that EnableTwoFactorAsync scrapes is no longer rendered.
        Assert.Contains("<strong>9</strong>", account);
        Assert.DoesNotContain("shared-key", account);
        var regenerated = await browser.Submit("/Account", "/Account/RegenerateRecoveryCodes", ("password", Seed.Password));
        var newCodes = Account.RecoveryCodes(await regenerated.Content.ReadAsStringAsync());
        Assert.Equal(10, newCodes.Count);
        // codes[1] was never used, yet it is missing from the new list, so regeneration replaces
        // every old code and not only the used ones.
        Assert.DoesNotContain(codes[1], newCodes);
        // A wrong password redirects back to the tab, and two-factor stays on.
        var keep = await browser.Submit("/Account", "/Account/DisableTwoFactor", ("password", "falsch-falsch"));
        Assert.Equal("/Account?tab=2fa", keep.Location());
        Assert.Contains("bleibt aktiv", await browser.Page("/Account?tab=2fa"));
        await browser.Submit("/Account", "/Account/DisableTwoFactor", ("password", Seed.Password));
        // Once two-factor is disabled, the password alone leads straight to /Admin again.
        Assert.Equal("/Admin", (await Account.LoginAsync(app.Browser(), club.AdminEmail, Seed.Password)).Location());
    }

    [Fact]
    public async Task Profile_update_changes_name_and_login_email()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // The platform admin's address already belongs to a user, so the update is refused with a
        // message instead of a redirect.
        var taken = await browser.Submit("/Account", "/Account/UpdateProfile", ("DisplayName", "Kassier"), ("Email", TestApp.AdminEmail));
        Assert.Contains("Es existiert bereits ein Benutzer", await taken.Content.ReadAsStringAsync());

        // Prefixing the club admin's address gives an address that is new and unique to this club.
        var email = "kassier-" + club.AdminEmail;
        var saved = await browser.Submit("/Account", "/Account/UpdateProfile", ("DisplayName", "Kassier Muster"), ("Email", email));
        Assert.Equal("/Account", saved.Location());
        var page = await browser.Page("/Account");
        Assert.Contains("Ihre Angaben wurden gespeichert.", page);
        Assert.Contains("<i class=\"bi bi-person-circle\"></i> Kassier Muster", page);
        // A fresh client signs in with the new address and the unchanged password, which proves
        // the login email was changed and not only the display name.
        Assert.Equal("/Admin", (await Account.LoginAsync(app.Browser(), email, Seed.Password)).Location());
    }

    [Fact]
    public async Task Password_reset_by_mailed_link_and_invalid_token()
    {
        // The server returned by SystemSmtpAsync receives the reset mail, and using disposes it
        // when the test ends.
        using var smtp = await app.SystemSmtpAsync();
        var club = await app.ClubAsync();
        var browser = app.Browser();
        Assert.Contains("/Account/ForgotPassword", await browser.Page("/Account/Login"));

        // Unknown and known addresses get the same answer; only the known one gets a mail.
        foreach (var email in new[] { "niemand@test.local", club.AdminEmail })
        {
            var sent = await browser.Submit("/Account/ForgotPassword", "/Account/ForgotPassword", ("Email", email));
            // Both addresses get the same redirect, so the answer does not show whether an account
            // exists.
            Assert.Equal("/Account/Login", sent.Location());
        }
        var link = Account.Link(await Account.MailAsync(smtp), "/Account/ResetPassword");
        // Exactly one mail arrived, and it went to the club admin, so the unknown address produced
        // no mail.
        Assert.Equal(club.AdminEmail, Assert.Single(await smtp.Mails()).ToAddresses.Single().Address);
        // The token is URL-encoded inside the link and is unescaped before it is posted as a form
        // field.
        var token = Regex.Match(link, "[?&]token=([^&]+)").Groups[1].Value;

        var invalid = await browser.Submit(link, "/Account/ResetPassword",
            ("Email", club.AdminEmail), ("Token", "kaputt"), ("Password", "Neu#Passwort1"));
        // An invalid token re-renders the form with status 200 and a validation summary instead of
        // redirecting.
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
        Assert.Contains("validation-summary-errors", await invalid.Content.ReadAsStringAsync());

        var reset = await browser.Submit(link, "/Account/ResetPassword",
            ("Email", club.AdminEmail), ("Token", Uri.UnescapeDataString(token)), ("Password", "Neu#Passwort1"));
        Assert.Equal("/Account/Login", reset.Location());
        // The old password now fails, so the login page comes back with 200 rather than a
        // redirect, while the new password reaches /Admin.
        Assert.Equal(HttpStatusCode.OK, (await Account.LoginAsync(app.Browser(), club.AdminEmail, Seed.Password)).StatusCode);
        Assert.Equal("/Admin", (await Account.LoginAsync(app.Browser(), club.AdminEmail, "Neu#Passwort1")).Location());
        // Without a token in the query, the reset page reports the link as invalid.
        Assert.Contains("ungültig", await browser.Page("/Account/ResetPassword"));
    }

    [Fact]
    public async Task Self_registration_is_confirmed_by_mail_and_a_failed_mail_undoes_it()
    {
        // No using here, because the server is stopped by hand further down to simulate a mail
        // failure.
        var smtp = await app.SystemSmtpAsync();
        // A GUID in N format makes the address unique, so repeated registrations on the shared
        // fixture cannot collide.
        var email = $"reg-{Guid.NewGuid():N}@test.local";
        var browser = app.Browser();
        Assert.Contains("/Registration/Register", await browser.Page("/"));

        var registered = await browser.Submit("/Registration/Register", "/Registration/Register",
            ("Name", "Turnverein Test"), ("InfoEmail", email), ("Password", Seed.Password));
        Assert.Equal("/", registered.Location());
        // The registration creates the tenant inactive until the mailed link is followed.
        Assert.False(await app.Db(db => db.Tenants.Where(t => t.InfoEmail == email).Select(t => t.IsActive).SingleAsync()));

        // Before confirmation the password is refused like any failed login.
        var early = await browser.Submit("/Account/Login", "/Account/Login", ("Email", email), ("Password", Seed.Password));
        Assert.Contains("Anmeldung fehlgeschlagen", await early.Content.ReadAsStringAsync());

        var link = Account.Link(await Account.MailAsync(smtp), "/Registration/Confirm");
        // Appending a character corrupts the token in the link, and the page reports it as
        // invalid.
        Assert.Contains("ungültig", await browser.Page(link + "x"));
        // A plain GET on the mailed link activates the tenant and redirects to the login page.
        var confirmed = await browser.GetAsync(link);
        Assert.Equal("/Account/Login", confirmed.Location());
        Assert.True(await app.Db(db => db.Tenants.Where(t => t.InfoEmail == email).Select(t => t.IsActive).SingleAsync()));
        var admin = await app.SignedIn(email, Seed.Password);
        Assert.Contains("Anlässe", await admin.Page("/Admin/Events"));

        // Without a working mail server nothing stays behind.
        smtp.Stop();
        // With the SMTP server stopped, sending fails. The registration must then be rolled back
        // completely, with neither the user nor the tenant left in the database.
        var other = $"reg-{Guid.NewGuid():N}@test.local";
        var failed = await browser.Submit("/Registration/Register", "/Registration/Register",
            ("Name", "Ohne Post"), ("InfoEmail", other), ("Password", Seed.Password));
        Assert.Contains("konnte nicht versendet werden", await failed.Content.ReadAsStringAsync());
        Assert.False(await app.Db(db => db.Users.AnyAsync(u => u.Email == other)));
        Assert.False(await app.Db(db => db.Tenants.AnyAsync(t => t.InfoEmail == other)));
    }
}

/// <summary>A host with the platform admin's two-factor bypass on and no system SMTP.</summary>
public class AccountBypassTests(AccountBypassTests.App app) : IClassFixture<AccountBypassTests.App>
{
    /// <summary>
    /// A separate host for this class. Its Settings override adds the bypass flag to the
    /// configuration that TestApp builds the host with.
    /// </summary>
    public class App : TestApp
    {
        protected override IEnumerable<(string Key, string Value)> Settings() =>
            [("Security:SuperAdminTwoFactorBypass", "true")];
    }

    [Fact]
    public async Task Bypass_lets_only_the_platform_admin_in_with_the_password_alone()
    {
        // Both the platform admin and a club admin get two-factor enabled, so the bypass is the
        // only thing that can tell them apart.
        await Account.EnableTwoFactorAsync(await app.SignedIn(TestApp.AdminEmail, TestApp.AdminPassword));
        var club = await app.ClubAsync();
        await Account.EnableTwoFactorAsync(await app.SignedIn(club.AdminEmail, Seed.Password));

        var platform = app.Browser();
        // Despite two-factor being on, the platform admin's password alone leads to /Platform.
        Assert.Equal("/Platform", (await Account.LoginAsync(platform, TestApp.AdminEmail, TestApp.AdminPassword)).Location());
        await platform.Page("/Platform/Home");
        // The club admin is still sent to the code step, so the bypass applies only to the
        // platform admin.
        Assert.StartsWith("/Account/LoginTwoFactor", (await Account.LoginAsync(app.Browser(), club.AdminEmail, Seed.Password)).Location());
    }

    [Fact]
    public async Task Registration_and_password_reset_are_refused_without_system_smtp()
    {
        var browser = app.Browser();
        // Without system SMTP, both the links to registration and password reset disappear and
        // direct GETs to those pages are redirected away.
        Assert.DoesNotContain("/Registration/Register", await browser.Page("/"));
        Assert.Equal("/", (await browser.GetAsync("/Registration/Register")).Location());
        Assert.DoesNotContain("/Account/ForgotPassword", await browser.Page("/Account/Login"));
        Assert.Equal("/Account/Login", (await browser.GetAsync("/Account/ForgotPassword")).Location());
    }
}

/// <summary>
/// Shared steps for the tests above: logging in, computing TOTP codes, and scraping keys, recovery
/// codes and mail links out of HTML.
/// </summary>
internal static class Account
{
    public static Task<HttpResponseMessage> LoginAsync(HttpClient browser, string email, string password) =>
        browser.Submit("/Account/Login", "/Account/Login", ("Email", email), ("Password", password));

    /// <summary>
    /// The key is displayed in space-separated groups. The spaces are removed before Base32
    /// decoding, and ComputeTotp uses the current time.
    /// </summary>
    public static string Totp(string key) =>
        new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(key.Replace(" ", ""))).ComputeTotp();

    /// <summary>
    /// Each code is the text between an element whose attribute value ends in user-select-all and
    /// the next '&lt;'. If no codes are on the page, the list is empty.
    /// </summary>
    public static List<string> RecoveryCodes(string html) =>
        Regex.Matches(html, "user-select-all\">([^<]+)<").Select(m => m.Groups[1].Value).ToList();

    /// <summary>Sets up two-factor on «Mein Konto» with the shown key; returns the key and the recovery codes.</summary>
    public static async Task<(string Key, List<string> Codes)> EnableTwoFactorAsync(HttpClient browser)
    {
        // The setup tab must show the QR image as a data URI and the key in the shared-key
        // element, which the next regex reads.
        var page = await browser.Page("/Account?tab=2fa");
        Assert.Contains("data:image/png;base64,", page);
        var key = Regex.Match(page, "id=\"shared-key\">([^<]+)<").Groups[1].Value;
        var response = await browser.Submit("/Account", "/Account/EnableTwoFactor", ("Code", Totp(key)));
        var html = await response.Content.ReadAsStringAsync();
        Assert.Contains("Die Zwei-Faktor-Authentifizierung ist jetzt aktiv.", html);
        return (key, RecoveryCodes(html));
    }

    /// <summary>The body of the first mail.</summary>
    public static async Task<string> MailAsync(SimpleSmtpServer smtp)
    {
        // Reads the body of the first MIME part of the first received mail. First throws if no
        // mail has arrived.
        return (await smtp.Mails()).First().MessageParts[0].BodyData;
    }

    /// <summary>The link to <paramref name="path"/> in a mail, relative to the host.</summary>
    public static string Link(string body, string path)
    {
        // Matches an absolute href that contains path. Escape makes characters such as '?' in path
        // match literally.
        var href = Regex.Match(body, "href=\"(http[^\"]*" + Regex.Escape(path) + "[^\"]*)\"");
        // The mail body is the failure message, so a missing link shows what was sent.
        Assert.True(href.Success, body);
        // HtmlDecode turns &amp; back into &, and PathAndQuery drops the scheme and host so the
        // link can be requested through the test client.
        return new Uri(WebUtility.HtmlDecode(href.Groups[1].Value)).PathAndQuery;
    }
}
