/*
 * Exercises the platform admin area over HTTP: creating, editing and toggling clubs, acting as a
 * club and stopping again, broadcast mail, the system SMTP settings, the SMTP help links, the
 * maintenance calendar and access control. Each test signs in as the platform admin, submits forms
 * and then checks the redirect target, the rendered page and the database. Mail is caught by the
 * SMTP test server from TestApp. PlatformStatisticsTests runs on its own fixture, so its totals
 * and per-period columns can be computed from the clubs, events and orders it creates.
 */
using System.Net;
using System.Text.RegularExpressions;
using EvteZo.Bll.Security;
using EvteZo.Bll.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

/// <summary>Platform admin pages (area Platform): clubs, acting as a club, broadcast, system SMTP, help links, maintenance.</summary>
public class PlatformTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>
    /// A client signed in with the platform admin's credentials.
    /// </summary>
    private Task<HttpClient> Platform() => app.SignedIn(TestApp.AdminEmail, TestApp.AdminPassword);

    /// <summary>
    /// "fc-" plus the first ten hex digits of a fresh Guid, so each test gets a slug that no other
    /// test uses.
    /// </summary>
    private static string NewSlug() => "fc-" + Guid.NewGuid().ToString("N")[..10];

    private static async Task<string> Html(HttpResponseMessage response) => await response.Content.ReadAsStringAsync();

    [Fact]
    public async Task Club_is_created_edited_and_toggled_and_its_admin_can_log_in()
    {
        var browser = await Platform();
        var slug = NewSlug();
        var email = $"admin-{slug}@test.local";
        (string, string)[] Form(string s, string mail) =>
        [
            ("Name", "FC Testdorf"), ("Slug", s), ("InfoEmail", $"info-{s}@test.local"),
            ("AdminEmail", mail), ("AdminDisplayName", "Anna Admin"), ("AdminPassword", "Passwort#26"),
        ];
        // A successful create redirects to the club list, and the club's admin account can sign in
        // right away with the given password.
        var created = await browser.Submit("/Platform/Tenants/Create", "/Platform/Tenants/Create", Form(slug, email));
        Assert.Equal("/Platform/Tenants", created.Location());
        Assert.Contains(slug, await browser.Page("/Platform/Tenants"));
        var admin = await app.SignedIn(email, "Passwort#26");
        Assert.Contains("Anlässe", await admin.Page("/Admin/Events"));

        // The same slug is refused with the service's message, and nothing is created.
        var twice = await browser.Submit("/Platform/Tenants/Create", "/Platform/Tenants/Create", Form(slug, "x-" + email));
        // A duplicate slug re-renders the form with 200 instead of redirecting. Only the first
        // club exists, so SingleAsync on the slug succeeds.
        Assert.Equal(HttpStatusCode.OK, twice.StatusCode);
        Assert.Contains("bereits vergeben", await Html(twice));
        var tenant = await app.Db(db => db.Tenants.SingleAsync(t => t.Slug == slug));

        // Editing can change the slug as well; the slug and info address are read back from the
        // database.
        var edited = await browser.Submit($"/Platform/Tenants/Edit/{tenant.Id}", "/Platform/Tenants/Edit",
            ("Id", tenant.Id.ToString()), ("Name", "FC Neudorf"), ("Slug", slug + "-neu"), ("InfoEmail", "neu@test.local"));
        Assert.Equal("/Platform/Tenants", edited.Location());
        tenant = await app.Db(db => db.Tenants.SingleAsync(t => t.Id == tenant.Id));
        Assert.Equal(("FC Neudorf", slug + "-neu", "neu@test.local"), (tenant.Name, tenant.Slug, tenant.InfoEmail));

        // Toggling posts the desired state, not a flip, so sending false and then true leaves the
        // club active.
        await browser.Submit("/Platform/Tenants", $"/Platform/Tenants/ToggleActive/{tenant.Id}", ("isActive", "false"));
        Assert.False(await app.Db(db => db.Tenants.Where(t => t.Id == tenant.Id).Select(t => t.IsActive).SingleAsync()));
        Assert.Contains("Inaktiv", await browser.Page("/Platform/Tenants"));
        await browser.Submit("/Platform/Tenants", $"/Platform/Tenants/ToggleActive/{tenant.Id}", ("isActive", "true"));
        Assert.True(await app.Db(db => db.Tenants.Where(t => t.Id == tenant.Id).Select(t => t.IsActive).SingleAsync()));
    }

    [Fact]
    public async Task Administer_acts_as_the_club_until_stop_acting()
    {
        var club = await app.ClubAsync();
        await app.InTenant(club.TenantId, s => s.GetRequiredService<EventService>()
            .CreateEventAsync("Herbstfest", DateOnly.FromDateTime(DateTime.Today).AddDays(30), null));
        var browser = await Platform();

        // Acting as a club redirects into the club admin area. The banner below names the club,
        // with its name HTML-encoded the way the page renders it.
        var acting = await browser.Submit("/Platform/Tenants", $"/Platform/Tenants/Administer/{club.TenantId}");
        Assert.Equal("/Admin", acting.Location());
        var overview = await browser.Page("/Admin/Events");
        Assert.Contains($"Sie verwalten den Verein <strong>{WebUtility.HtmlEncode(club.Name)}</strong>", overview);
        // The count badge shows 2: the club's own event plus Herbstfest.
        Assert.Contains("rounded-pill\">2</span>", overview);

        var stop = await browser.Submit("/Admin/Events", "/Platform/Tenants/StopActing");
        Assert.Equal("/Platform/Tenants", stop.Location());
        Assert.DoesNotContain("Sie verwalten den Verein", await browser.Page("/Platform/Tenants"));
        // After stopping, the club admin area sends the platform admin back to the club list, as
        // no club is being administered.
        var admin = await browser.GetAsync("/Admin/Events");
        Assert.Equal("/Platform/Tenants", admin.Location());
    }

    [Fact]
    public async Task Broadcast_is_refused_without_system_smtp_and_reaches_the_active_clubs_by_bcc()
    {
        var active = await app.ClubAsync();
        var inactive = await app.ClubAsync();
        // Deactivates the second club with no tenant scope, so its info address must not receive
        // the broadcast.
        await app.InTenant(null, async s => { await s.GetRequiredService<TenantService>().SetActiveAsync(inactive.TenantId, false); return 0; });
        // Removes every system SMTP row, so the first send must be refused.
        await app.Db(db => db.SystemSmtpSettings.ExecuteDeleteAsync());
        var browser = await Platform();
        (string, string)[] form = [("Subject", " Wartung am Montag "), ("Body", "Zeile 1\r\nZeile <2>")];

        Assert.Contains("nicht konfiguriert", await browser.Page("/Platform/Broadcast"));
        var refused = await browser.Submit("/Platform/Broadcast", "/Platform/Broadcast", form);
        Assert.Equal("/Platform/Broadcast", refused.Location());
        Assert.Contains("bitte zuerst einrichten", await browser.Page("/Platform/Broadcast"));

        // From here a system SMTP server is running, and sending succeeds.
        using var smtp = await app.SystemSmtpAsync();
        var sent = await browser.Submit("/Platform/Broadcast", "/Platform/Broadcast", form);
        Assert.Equal("/Platform/Broadcast", sent.Location());
        Assert.Contains("wurde versendet", await browser.Page("/Platform/Broadcast"));

        var mail = Assert.Single(await smtp.Mails());
        // The subject arrives trimmed.
        Assert.Equal("Wartung am Montag", mail.Headers["Subject"]);
        // The body is HTML-encoded and its line breaks become br tags, so "<2>" comes through as
        // text.
        Assert.Contains("Zeile 1<br>Zeile &lt;2&gt;", mail.MessageParts[0].BodyData);
        // Derives a club's info address from its admin address by the naming the fixture uses.
        static string Info(Club club) => club.AdminEmail.Replace("admin-", "info-");
        var infos = await app.Db(db => db.Tenants.Where(t => t.IsActive).Select(t => t.InfoEmail).ToListAsync());
        // The single To address is the platform admin. Every active club's info address is a Bcc
        // recipient, so the lists compared after sorting must match exactly.
        Assert.Equal(TestApp.AdminEmail, Assert.Single(mail.ToAddresses).Address);
        var recipients = mail.BccAddresses.Select(a => a.Address).ToList();
        Assert.Equal(infos.Order(), recipients.Order());
        Assert.Contains(Info(active), recipients);
        Assert.DoesNotContain(Info(inactive), recipients);
        // No Bcc header is in the delivered message, so recipients cannot see each other.
        Assert.Null(mail.Headers["Bcc"]);
    }

    [Fact]
    public async Task System_smtp_keeps_the_encrypted_password_when_left_empty_and_sends_a_test_mail()
    {
        var browser = await Platform();
        (string, string)[] Form(string host, string password) =>
        [
            ("Host", host), ("Port", "2525"), ("User", "mailer"), ("Password", password),
            ("UseSsl", "false"), ("FromEmail", "system@test.local"), ("FromName", "Plattform"),
        ];
        // The password is stored encrypted, so the saved column differs from the input. Unprotect
        // with the stored salt gives it back.
        var saved = await browser.Submit("/Platform/SystemSmtp", "/Platform/SystemSmtp", Form("smtp.example.org", "Geheim#1"));
        Assert.Equal("/Platform/SystemSmtp", saved.Location());
        var first = await app.Db(db => db.SystemSmtpSettings.SingleAsync());
        Assert.NotEqual("Geheim#1", first.Password);
        Assert.Equal("Geheim#1", await app.InTenant(null, s => Task.FromResult(
            s.GetRequiredService<ISmtpSecretProtector>().Unprotect(first.Password, first.PasswordSalt))));
        Assert.Contains("Passwort ist gespeichert", await browser.Page("/Platform/SystemSmtp"));

        // Saving again with an empty password changes host and port but keeps the stored
        // ciphertext, as the tuple comparison checks.
        await browser.Submit("/Platform/SystemSmtp", "/Platform/SystemSmtp", Form("mail.example.org", ""));
        var second = await app.Db(db => db.SystemSmtpSettings.SingleAsync());
        Assert.Equal(("mail.example.org", 2525, false, first.Password), (second.Host, second.Port, second.UseSsl, second.Password));

        using var smtp = await app.SystemSmtpAsync();
        // The test mail goes through the saved settings to the running SMTP server and reaches the
        // given address.
        var test = await browser.Submit("/Platform/SystemSmtp", "/Platform/SystemSmtp/SendTestEmail", ("recipient", "pruefer@test.local"));
        Assert.Equal("/Platform/SystemSmtp", test.Location());
        Assert.Contains("pruefer@test.local", Assert.Single(await smtp.Mails()).ToAddresses.Single().Address);
    }

    [Fact]
    public async Task Smtp_links_are_created_edited_and_deleted_and_only_http_links_pass()
    {
        var browser = await Platform();
        // A random suffix lets the label pick out this test's link in the shared table.
        var label = "Anbieter " + Guid.NewGuid().ToString("N")[..6];
        var created = await browser.Submit("/Platform/SmtpLinks/Create", "/Platform/SmtpLinks/Create",
            ("Label", label), ("Url", "https://mail.example.org/hilfe"));
        Assert.Equal("/Platform/SmtpLinks", created.Location());
        Assert.Contains("https://mail.example.org/hilfe", await browser.Page("/Platform/SmtpLinks"));

        // [Url] lets ftp through; the service refuses it and the form comes back with its input.
        var ftp = await browser.Submit("/Platform/SmtpLinks/Create", "/Platform/SmtpLinks/Create",
            ("Label", "FTP"), ("Url", "ftp://mail.example.org/"));
        // The ftp URL re-renders the form with 200, and no FTP link is stored, as the check after
        // deleting confirms.
        Assert.Equal(HttpStatusCode.OK, ftp.StatusCode);
        Assert.Contains("(http/https)", await Html(ftp));

        var link = await app.Db(db => db.SmtpProviderLinks.SingleAsync(l => l.Label == label));
        Assert.Contains($"value=\"{link.Id}\"", await browser.Page($"/Platform/SmtpLinks/Edit/{link.Id}"));
        var edited = await browser.Submit($"/Platform/SmtpLinks/Edit/{link.Id}", "/Platform/SmtpLinks/Edit",
            ("Id", link.Id.ToString()), ("Label", label), ("Url", "http://neu.example.org"));
        Assert.Equal("/Platform/SmtpLinks", edited.Location());
        Assert.Equal("http://neu.example.org", await app.Db(db => db.SmtpProviderLinks.Where(l => l.Id == link.Id).Select(l => l.Url).SingleAsync()));

        // After deleting, neither this link nor a link labelled FTP exists.
        await browser.Submit("/Platform/SmtpLinks", $"/Platform/SmtpLinks/Delete/{link.Id}");
        Assert.False(await app.Db(db => db.SmtpProviderLinks.AnyAsync(l => l.Id == link.Id || l.Label == "FTP")));
        Assert.DoesNotContain(label, await browser.Page("/Platform/SmtpLinks"));
    }

    [Fact]
    public async Task Maintenance_shows_the_occupancy_of_a_year_and_the_next_free_days()
    {
        var club = await app.ClubAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Three years ahead, so none of the other tests' events fall in the checked year.
        var year = today.Year + 3;
        await app.InTenant(club.TenantId, async s =>
        {
            var events = s.GetRequiredService<EventService>();
            // Turnier covers 10 to 12 March and Lotto falls on the 11th. That gives one event on
            // the 10th, two on the 11th, one on the 12th and none on the 13th: three occupied
            // days.
            await events.CreateEventAsync("Turnier", new DateOnly(year, 3, 10), new DateOnly(year, 3, 12));
            await events.CreateEventAsync("Lotto", new DateOnly(year, 3, 11), null);
            // Morgen fills tomorrow and the day after, so the first free day listed is three days
            // ahead.
            await events.CreateEventAsync("Morgen", today.AddDays(1), today.AddDays(2));
            return 0;
        });
        var browser = await Platform();

        // A year beyond the events is clamped to the last year with events.
        var html = WebUtility.HtmlDecode(await browser.Page("/Platform/Maintenance?year=9999"));
        Assert.Contains($"<span class=\"h4 mb-0 mx-2\">{year}</span>", html);
        Assert.Contains($"title=\"10.03.{year}: 1 Anlass\"", html);
        Assert.Contains($"title=\"11.03.{year}: 2 Anlässe\"", html);
        Assert.Contains($"title=\"13.03.{year}: frei\"", html);
        Assert.Contains("<strong>3</strong> belegte Tage", html);

        var current = await browser.Page("/Platform/Maintenance");
        // Each free day appears after a comma as dd.MM.yyyy; the page lists ten of them.
        var free = Regex.Matches(current, @", (\d\d\.\d\d\.\d{4})").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(10, free.Count);
        Assert.Equal(today.AddDays(3).ToString("dd.MM.yyyy"), free[0]);
    }

    [Fact]
    public async Task Platform_pages_refuse_a_club_admin()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);
        // Every platform page, lists and forms alike, redirects a club admin to the access-denied
        // page.
        foreach (var url in new[] { "/Platform/Home", "/Platform/Tenants", "/Platform/Tenants/Create", "/Platform/Broadcast",
                     "/Platform/SystemSmtp", "/Platform/SmtpLinks", "/Platform/SmtpLinks/Create", "/Platform/Maintenance",
                     "/Platform/Statistics", "/Platform/Statistics/Usage" })
        {
            var response = await browser.GetAsync(url);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Contains("/Account/AccessDenied", response.Location());
        }
    }
}

/// <summary>Statistics and feature usage on a database of their own, so every figure is known.</summary>
public class PlatformStatisticsTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>The text of the table row whose text starts with <paramref name="label"/>, tags stripped.</summary>
    private static string Row(string html, string label) =>
        Regex.Matches(html, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline)
            .Select(m => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, "<[^>]+>", " ")), @"\s+", " ").Trim())
            .Single(text => text.StartsWith(label + " "));

    [Fact]
    public async Task Statistics_and_usage_count_the_known_data_per_period()
    {
        var a = await app.ClubAsync();
        var b = await app.ClubAsync();
        // The previous year lies outside both "this year" and "last 30 days", so data from it
        // counts only in the total column.
        var lastYear = DateTime.Today.Year - 1;
        var vorjahr = await app.InTenant(b.TenantId, s => s.GetRequiredService<EventService>()
            .CreateEventAsync("Vorjahr", new DateOnly(lastYear, 1, 10), new DateOnly(lastYear, 1, 11), "EUR"));
        // The club's other event also has a drinks station; b's drinks order still goes to one station.
        await app.InTenant(b.TenantId, s => s.GetRequiredService<EventService>().CreateStationAsync(vorjahr.Value!.Id, "Bar", [b.DrinksId]));
        await app.OrderAsync(b, (b.BeerId, 1));
        await app.OrderAsync(a, (a.BeerId, 2), (a.SausageId, 1));
        var cancelled = await app.OrderAsync(a, (a.BeerId, 1));
        // The cancelled order stays in the order counts but not in revenue: 15.00 from a's
        // remaining order plus b's single beer gives 19.50.
        Assert.True((await app.InTenant(a.TenantId, s => s.GetRequiredService<OrderService>().AdminCancelOrderAsync(cancelled))).Succeeded);
        var browser = await app.SignedIn(TestApp.AdminEmail, TestApp.AdminPassword);

        // Columns: total, this year, last 30 days. The EUR event of last year only counts in total.
        var html = await browser.Page("/Platform/Statistics");
        Assert.Equal("Neu registrierte Vereine 2 2 2", Row(html, "Neu registrierte Vereine"));
        Assert.Equal("Vereine mit Anlässen 2 2 2", Row(html, "Vereine mit Anlässen"));
        // Three events in total. Only the two current events count this year and in the last 30
        // days, so events per club are 3/2 = 1.5 and 2/2 = 1.0.
        Assert.Equal("Anlässe 3 2 2", Row(html, "Anlässe"));
        Assert.Equal("Ø Anlässe pro Verein 1.5 1.0 1.0", Row(html, "Ø Anlässe pro Verein"));
        Assert.EndsWith(" 0.7 1.0 1.0", Row(html, "Ø Gäste pro Anlass"));
        // CHF revenue of 19.50 over two events averages 9.75 in each column.
        Assert.Equal("CHF CHF 19.50 2 Anlass/Anlässe · Ø 9.75 CHF 19.50 2 Anlass/Anlässe · Ø 9.75 CHF 19.50 2 Anlass/Anlässe · Ø 9.75",
            Row(html, "CHF"));
        // The EUR event has no orders and appears only in the total column; the dashes fill the
        // other two periods.
        Assert.Equal("EUR EUR 0.00 1 Anlass/Anlässe · Ø 0.00 – –", Row(html, "EUR"));

        var usage = await browser.Page("/Platform/Statistics/Usage");
        // Only Vorjahr ends after it starts: 1 of 3 events (33 %) in one of two clubs, and 0 of
        // the 2 current events.
        Assert.Equal("Mehrtägige Anlässe Bis-Datum nach dem Von-Datum 1 von 3 (33 %) 1 / 2 Verein(e) 0 von 2 (0 %) 0 / 2 Verein(e) 0 von 2 (0 %) 0 / 2 Verein(e)",
            Row(usage, "Mehrtägige Anlässe"));
        Assert.StartsWith("Mit mehreren Stationen 2 von 3 (67 %) 2 / 2 Verein(e) 2 von 2 (100 %)", Row(usage, "Mit mehreren Stationen"));
        Assert.StartsWith("Über mehrere Stationen werden je Station ausgeliefert 1 von 2 (50 %) 1 / 2 Verein(e)", Row(usage, "Über mehrere Stationen"));
        // One of the three orders was cancelled: 1 of 3 is 33 %.
        Assert.StartsWith("Storniert Anteil an allen Bestellungen 1 von 3 (33 %) 1 / 2 Verein(e)", Row(usage, "Storniert"));
        // No receipts were mailed in this test.
        Assert.StartsWith("Quittungen per E-Mail versendet vom Gast oder aus der Bestellliste 0 0 Verein(e)", Row(usage, "Quittungen per E-Mail versendet"));
    }
}
