/*
 * Tests the club admin's event pages through HTTP, covering events, menu, tables, stations, event
 * payment methods and the QR sheets. Each test seeds a fresh club with app.ClubAsync and sets up
 * extra data directly through services with app.InTenant. It signs in as that club's admin,
 * submits forms, then checks the redirects, the pages and the database. Database checks use
 * IgnoreQueryFilters so they see rows regardless of EF global query filters. QR and access links
 * are verified with QrTokenHelper against the secret the host itself is configured with.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Common.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EvteZo.Tests;

/// <summary>Club admin: events, menu, tables, stations, payment methods of an event, QR sheets (J16–J21).</summary>
public class AdminEventTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>
    /// Only absolute links starting with http are captured, so relative navigation links on a page
    /// are not counted as sheet or access links.
    /// </summary>
    private static readonly Regex Href = new("href=\"(http[^\"]+)\"");

    /// <summary>
    /// Reads the secret from the host's options, so tokens are checked with the same secret the
    /// host signs them with.
    /// </summary>
    private string Secret => app.Services.GetRequiredService<IOptions<QrOptions>>().Value.Secret;

    /// <summary>
    /// Takes the new id from the redirect target, for example the last segment of
    /// /Admin/Events/Details/{id}.
    /// </summary>
    private static Guid IdAtEnd(HttpResponseMessage response) => Guid.Parse(response.Location().Split('/').Last());

    /// <summary>
    /// Takes everything after "?t=" as the token and unescapes it. If the URL has no "?t=", the
    /// indexer throws.
    /// </summary>
    private static string Token(string url) => Uri.UnescapeDataString(url.Split("?t=")[1]);

    [Fact]
    public async Task Event_is_created_edited_and_its_status_set()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // The currency is sent in lower case and stored as "EUR". Delivery tracking is sent as
        // false but ends up skipped because station tracking is skipped.
        var created = await browser.Submit("/Admin/Events/Create", "/Admin/Events/Create",
            ("Name", "Herbstfest"), ("EventDate", "2026-10-03"), ("EndDate", ""), ("Currency", "eur"),
            ("SkipStationTracking", "true"), ("SkipDeliveryTracking", "false"));
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
        var id = IdAtEnd(created);
        var ev = await app.Db(db => db.Events.IgnoreQueryFilters().SingleAsync(e => e.Id == id));
        // No station tracking means no delivery tracking either; a missing end date is the start date.
        Assert.Equal(("EUR", EventStatus.Draft, true, true, new DateOnly(2026, 10, 3)),
            (ev.Currency, ev.Status, ev.SkipStationTracking, ev.SkipDeliveryTracking, ev.EndDate));
        Assert.Contains("Herbstfest", await browser.Page("/Admin/Events/All"));
        // The edit page of an event that skips station tracking shows the warning element.
        Assert.Contains("id=\"skipStationWarning\"", await browser.Page($"/Admin/Events/Edit/{id}"));

        var wrongDates = await browser.Submit($"/Admin/Events/Edit/{id}", $"/Admin/Events/Edit/{id}",
            ("Name", "Herbstfest"), ("EventDate", "2026-10-03"), ("EndDate", "2026-10-01"), ("Currency", "EUR"));
        // An end date before the start date re-renders the form with 200 and the message, and
        // nothing is saved.
        Assert.Equal(HttpStatusCode.OK, wrongDates.StatusCode);
        Assert.Contains("Das Bis-Datum darf nicht vor dem Von-Datum liegen.", await wrongDates.Content.ReadAsStringAsync());

        // With station tracking on, skipping only delivery tracking is kept exactly as sent.
        var edited = await browser.Submit($"/Admin/Events/Edit/{id}", $"/Admin/Events/Edit/{id}",
            ("Name", "Herbstfest 2026"), ("EventDate", "2026-10-03"), ("EndDate", "2026-10-04"), ("Currency", "CHF"),
            ("SkipStationTracking", "false"), ("SkipDeliveryTracking", "true"));
        Assert.Equal($"/Admin/Events/Details/{id}", edited.Location());
        var status = await browser.Submit($"/Admin/Events/Details/{id}", $"/Admin/Events/SetStatus/{id}", ("status", "Open"));
        Assert.Equal($"/Admin/Events/Details/{id}", status.Location());

        ev = await app.Db(db => db.Events.IgnoreQueryFilters().SingleAsync(e => e.Id == id));
        Assert.Equal(("Herbstfest 2026", "CHF", EventStatus.Open, false, true, new DateOnly(2026, 10, 4)),
            (ev.Name, ev.Currency, ev.Status, ev.SkipStationTracking, ev.SkipDeliveryTracking, ev.EndDate));
    }

    [Fact]
    public async Task Duplicate_copies_the_setup_with_planned_stock_and_delete_removes_the_event_with_its_orders()
    {
        var club = await app.ClubAsync();
        // Two beers are ordered so the original has sold stock and orders that the copy must leave
        // out.
        await app.OrderAsync(club, (club.BeerId, 2));
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        var copy = await browser.Submit($"/Admin/Events/Duplicate/{club.EventId}", "/Admin/Events/Duplicate",
            ("Id", club.EventId.ToString()), ("Name", "Sommerfest 2027"));
        var copyId = IdAtEnd(copy);
        var details = await browser.Page($"/Admin/Events/Details/{copyId}");
        Assert.Contains("Sommerfest 2027", details);
        var (status, beerStock, tables, stations, methods) = await app.Db(async db => (
            (await db.Events.IgnoreQueryFilters().SingleAsync(e => e.Id == copyId)).Status,
            (await db.EventArticles.IgnoreQueryFilters().Include(ea => ea.Article)
                .SingleAsync(ea => ea.EventId == copyId && ea.Article.Name == "Bier")).AvailableQuantity,
            await db.Tables.IgnoreQueryFilters().CountAsync(t => t.EventId == copyId),
            await db.Stations.IgnoreQueryFilters().CountAsync(s => s.EventId == copyId),
            await db.EventPaymentMethods.IgnoreQueryFilters().CountAsync(m => m.EventId == copyId)));
        // 8 left + 2 sold: the copy starts with what was planned, without the orders.
        Assert.Equal((EventStatus.Draft, 10, 1, 2, 2), (status, beerStock, tables, stations, methods));

        // Deleting the original removes its orders too; it then answers 404, while the copy stays
        // listed.
        var deleted = await browser.Submit($"/Admin/Events/Details/{club.EventId}", $"/Admin/Events/Delete/{club.EventId}");
        Assert.Equal("/Admin/Events/All", deleted.Location());
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/Admin/Events/Details/{club.EventId}")).StatusCode);
        Assert.False(await app.Db(db => db.Orders.IgnoreQueryFilters().AnyAsync(o => o.EventId == club.EventId)));
        Assert.Contains(copyId.ToString(), await browser.Page("/Admin/Events/All"));
    }

    [Fact]
    public async Task A_club_admin_never_sees_another_clubs_events_and_the_platform_admin_acts_for_one_club()
    {
        var mine = await app.ClubAsync();
        var other = await app.ClubAsync();
        var browser = await app.SignedIn(mine.AdminEmail, Seed.Password);

        var list = await browser.Page("/Admin/Events/All");
        Assert.Contains(mine.EventId.ToString(), list);
        Assert.DoesNotContain(other.EventId.ToString(), list);
        // For each of the other club's resources, the page answers 404 for this admin.
        foreach (var url in new[] { $"/Admin/Events/Details/{other.EventId}", $"/Admin/Menu?eventId={other.EventId}",
                     $"/Admin/Stations/Edit/{other.BarStationId}", $"/Admin/Qr/Sheet?eventId={other.EventId}" })
            Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync(url)).StatusCode);

        var platform = await app.SignedIn(TestApp.AdminEmail, TestApp.AdminPassword);
        // The platform admin picks a tenant through Administer. After that the admin pages show
        // only that club's events and not those of the other club.
        await platform.Submit("/Platform/Home", "/Platform/Tenants/Administer", ("id", other.TenantId.ToString()));
        list = await platform.Page("/Admin/Events/All");
        Assert.Contains(other.EventId.ToString(), list);
        Assert.DoesNotContain(mine.EventId.ToString(), list);
        Assert.Contains(other.Name, await platform.Page($"/Admin/Events/Details/{other.EventId}"));
    }

    [Fact]
    public async Task Menu_items_are_added_moved_edited_removed_unless_ordered_and_exported_as_csv()
    {
        var club = await app.ClubAsync();
        // The name contains a semicolon and double quotes so the CSV export further down has to
        // quote and escape it.
        var cola = await app.InTenant(club.TenantId, s => s.GetRequiredService<CatalogService>()
            .CreateArticleAsync(club.DrinksId, "Cola; \"Zero\"", null, true, false, null, null));
        // A sausage order makes that menu item count as ordered, so removing it must be refused.
        await app.OrderAsync(club, (club.SausageId, 1));
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);
        var menu = $"/Admin/Menu?eventId={club.EventId}";

        Assert.Contains(cola.Id.ToString(), await browser.Page($"/Admin/Menu/Add?eventId={club.EventId}"));
        var add = await browser.Submit($"/Admin/Menu/Add?eventId={club.EventId}", "/Admin/Menu/Add",
            ("eventId", club.EventId.ToString()), ("articleId", cola.Id.ToString()), ("price", "3.5"), ("quantity", "7"));
        Assert.Equal(menu, add.Location());
        var colaId = await app.Db(db => db.EventArticles.IgnoreQueryFilters()
            .Where(ea => ea.ArticleId == cola.Id).Select(ea => ea.Id).SingleAsync());
        // The posted price "3.5" is shown with two decimals and the event's currency.
        Assert.Contains("CHF 3.50", await browser.Page(menu));

        await browser.Submit(menu, "/Admin/Menu/Move", ("id", colaId.ToString()), ("eventId", club.EventId.ToString()), ("up", "true"));
        var page = await browser.Page(menu);
        // After moving up once, Cola appears before Bier on the menu page.
        Assert.True(page.IndexOf("Cola", StringComparison.Ordinal) < page.IndexOf("Bier", StringComparison.Ordinal));

        await browser.Submit($"/Admin/Menu/Edit/{club.BeerId}", $"/Admin/Menu/Edit/{club.BeerId}",
            ("Id", club.BeerId.ToString()), ("EventId", club.EventId.ToString()),
            ("Price", "5.00"), ("Quantity", "3"), ("IsAvailable", "false"));
        var beer = await app.Db(db => db.EventArticles.IgnoreQueryFilters().SingleAsync(ea => ea.Id == club.BeerId));
        Assert.Equal((5.00m, 3, false), (beer.Price, beer.AvailableQuantity, beer.IsAvailable));

        // Removing the ordered sausage is refused with a notice, while the unordered Cola is
        // removed.
        await browser.Submit(menu, "/Admin/Menu/Remove", ("id", club.SausageId.ToString()), ("eventId", club.EventId.ToString()));
        Assert.Contains("bereits bestellt", await browser.Page(menu));
        await browser.Submit(menu, "/Admin/Menu/Remove", ("id", colaId.ToString()), ("eventId", club.EventId.ToString()));
        Assert.False(await app.Db(db => db.EventArticles.IgnoreQueryFilters().AnyAsync(ea => ea.Id == colaId)));
        Assert.True(await app.Db(db => db.EventArticles.IgnoreQueryFilters().AnyAsync(ea => ea.Id == club.SausageId)));

        // Cola is added again so it appears in the export. It comes after Bier there, so its
        // earlier move no longer applies to the new entry.
        await browser.Submit($"/Admin/Menu/Add?eventId={club.EventId}", "/Admin/Menu/Add",
            ("eventId", club.EventId.ToString()), ("articleId", cola.Id.ToString()), ("price", "3.5"), ("quantity", "7"));
        var csv = await browser.GetAsync($"/Admin/Menu/Export?eventId={club.EventId}");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        var bytes = await csv.Content.ReadAsByteArrayAsync();
        // The file starts with the three-byte UTF-8 preamble, which is split off before the text
        // is compared.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        // Semicolon-separated rows end in CRLF and are grouped by category. A field containing ';'
        // or '"' is quoted with inner quotes doubled, and availability is written as ja or nein,
        // so the beer set unavailable above shows nein.
        Assert.Equal(
            "Kategorie;Artikel;Beschreibung;Preis;Währung;Menge;Verfügbar\r\n" +
            "Getränke;Bier;Lager 5 dl;5.00;CHF;3;nein\r\n" +
            "Getränke;\"Cola; \"\"Zero\"\"\";;3.50;CHF;7;ja\r\n" +
            "Essen;Wurst;;6.00;CHF;4;ja\r\n",
            Encoding.UTF8.GetString(bytes[3..]));
        // The printed card leaves out what is not available.
        var print = await browser.Page($"/Admin/Menu/Print?eventId={club.EventId}");
        Assert.Contains("Wurst", print);
        Assert.DoesNotContain("Bier", print);
    }

    [Fact]
    public async Task Tables_are_added_in_bulk_and_deleting_all_is_refused_once_ordered()
    {
        var club = await app.ClubAsync();
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);
        var tables = $"/Admin/Tables?eventId={club.EventId}";
        // Reads the event's table labels straight from the database, sorted, so the expected list
        // does not depend on page layout.
        Task<List<string>> Labels() => app.Db(db => db.Tables.IgnoreQueryFilters()
            .Where(t => t.EventId == club.EventId).OrderBy(t => t.Label).Select(t => t.Label).ToListAsync());

        // Bulk labels are the prefix plus a three-digit number, so a count of 3 gives "Reihe 001"
        // to "Reihe 003".
        await browser.Submit(tables, "/Admin/Tables/AddBulk", ("eventId", club.EventId.ToString()), ("prefix", "Reihe"), ("count", "3"));
        // A count of 201 is refused, and no "Zu viel" table appears in the list.
        await browser.Submit(tables, "/Admin/Tables/AddBulk", ("eventId", club.EventId.ToString()), ("prefix", "Zu viel"), ("count", "201"));
        await browser.Submit(tables, "/Admin/Tables/Add", ("eventId", club.EventId.ToString()), ("label", "Bühne"));
        // Five labels: the three bulk tables, the single "Bühne" and the seeded "Tisch 1".
        Assert.Equal(["Bühne", "Reihe 001", "Reihe 002", "Reihe 003", "Tisch 1"], await Labels());
        Assert.Contains("Reihe 002", await browser.Page(tables));

        await app.OrderAsync(club, (club.BeerId, 1));
        // Once an order exists, neither deleting the seeded table nor deleting all tables removes
        // anything, so five remain.
        await browser.Submit(tables, "/Admin/Tables/Delete", ("id", club.TableId.ToString()), ("eventId", club.EventId.ToString()));
        await browser.Submit(tables, "/Admin/Tables/DeleteAll", ("eventId", club.EventId.ToString()));
        Assert.Contains("bereits Bestellungen", await browser.Page(tables));
        Assert.Equal(5, (await Labels()).Count);

        var stageId = await app.Db(db => db.Tables.IgnoreQueryFilters().Where(t => t.Label == "Bühne" && t.EventId == club.EventId)
            .Select(t => t.Id).SingleAsync());
        // The stage table has no orders, so it can still be deleted on its own.
        await browser.Submit(tables, "/Admin/Tables/Delete", ("id", stageId.ToString()), ("eventId", club.EventId.ToString()));
        Assert.DoesNotContain("Bühne", await Labels());
    }

    [Fact]
    public async Task Station_gets_its_categories_and_its_access_link_is_mailed()
    {
        using var smtp = await app.SystemSmtpAsync();
        var club = await app.ClubAsync();
        // Makes the club send through the system SMTP server started above, so the station mails
        // are accepted.
        await app.UseSystemSmtpAsync(club);
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // CategoryIds is posted twice, so the station is bound to both categories.
        var create = await browser.Submit($"/Admin/Stations/Create?eventId={club.EventId}", $"/Admin/Stations/Create?eventId={club.EventId}",
            ("EventId", club.EventId.ToString()), ("Name", "Kasse"),
            ("CategoryIds", club.DrinksId.ToString()), ("CategoryIds", club.FoodId.ToString()));
        Assert.Equal($"/Admin/Stations?eventId={club.EventId}", create.Location());
        var stationId = await app.Db(db => db.Stations.IgnoreQueryFilters()
            .Where(s => s.EventId == club.EventId && s.Name == "Kasse").Select(s => s.Id).SingleAsync());
        Task<List<Guid>> Categories() => app.Db(db => db.StationCategories.IgnoreQueryFilters()
            .Where(sc => sc.StationId == stationId).Select(sc => sc.CategoryId).ToListAsync());
        Assert.Equal(2, (await Categories()).Count);

        // Editing with only the food category replaces the set instead of adding to it, which
        // leaves exactly one entry.
        await browser.Submit($"/Admin/Stations/Edit/{stationId}", $"/Admin/Stations/Edit/{stationId}",
            ("EventId", club.EventId.ToString()), ("Name", "Kasse 2"), ("CategoryIds", club.FoodId.ToString()));
        Assert.Equal([club.FoodId], await Categories());
        var edit = await browser.Page($"/Admin/Stations/Edit/{stationId}");
        Assert.Contains("Kasse 2", edit);
        // The edit page has exactly one absolute link containing /b/, and that is the station's
        // access link.
        var accessUrl = Href.Matches(edit).Select(m => m.Groups[1].Value).Single(u => u.Contains("/b/"));
        // The token is scoped to "station" and bound to this station's id.
        Assert.True(QrTokenHelper.ValidateScoped(Token(accessUrl), "station", stationId, Secret));
        Assert.Contains("Essen", await browser.Page($"/Admin/Stations?eventId={club.EventId}"));

        // The access link is mailed to the given recipient, and the browser is redirected back to
        // the edit page.
        var sent = await browser.Submit($"/Admin/Stations/Edit/{stationId}", "/Admin/Stations/SendAccessLink",
            ("id", stationId.ToString()), ("eventId", club.EventId.ToString()), ("recipient", "grill@test.local"));
        Assert.Equal($"/Admin/Stations/Edit/{stationId}", sent.Location());
        await browser.Submit($"/Admin/Events/Details/{club.EventId}", "/Admin/Stations/SendDeliveryLink",
            ("eventId", club.EventId.ToString()), ("recipient", "service@test.local"));
        // Sent means the mail server accepted it.
        var mails = await app.Db(db => db.MailLogs.Where(m => m.TenantId == club.TenantId && m.Status == MailStatus.Sent)
            .OrderBy(m => m.ToAddress).Select(m => new { m.ToAddress, m.Body }).ToListAsync());
        Assert.Equal(["grill@test.local", "service@test.local"], mails.Select(m => m.ToAddress));
        Assert.Contains(accessUrl, mails[0].Body);
        // The delivery mail carries a link to /d/{eventId} with a token.
        Assert.Contains($"/d/{club.EventId}?t=", mails[1].Body);

        // The station can be deleted after its links were mailed.
        await browser.Submit($"/Admin/Stations/Edit/{stationId}", "/Admin/Stations/Delete",
            ("id", stationId.ToString()), ("eventId", club.EventId.ToString()));
        Assert.False(await app.Db(db => db.Stations.IgnoreQueryFilters().AnyAsync(s => s.Id == stationId)));
    }

    [Fact]
    public async Task Qr_sheets_carry_links_with_valid_tokens()
    {
        var club = await app.ClubAsync();
        // A second table is added through EventService. InTenant expects a result, hence the
        // return 0.
        await app.InTenant(club.TenantId, async s =>
        {
            await s.GetRequiredService<EventService>().AddTableAsync(club.EventId, "Tisch 2");
            return 0;
        });
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);

        // The event sheet carries one absolute link per table, two in all.
        var sheet = Href.Matches(await browser.Page($"/Admin/Qr/Sheet?eventId={club.EventId}")).Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, sheet.Count);
        foreach (var url in sheet)
        {
            // Each link has the form /o/{eventId}/{tableId}?… and Validate checks that the token
            // is bound to both ids.
            var ids = Regex.Match(url, "/o/([0-9a-f-]+)/([0-9a-f-]+)\\?");
            Assert.True(QrTokenHelper.Validate(Token(url), Guid.Parse(ids.Groups[1].Value), Guid.Parse(ids.Groups[2].Value), Secret));
            Assert.Equal(club.EventId, Guid.Parse(ids.Groups[1].Value));
        }

        // The single-table sheet carries exactly one link, and its token is bound to the seeded
        // table.
        var single = Href.Matches(await browser.Page($"/Admin/Qr/TableSheet/{club.TableId}")).Select(m => m.Groups[1].Value).Single();
        Assert.True(QrTokenHelper.Validate(Token(single), club.EventId, club.TableId, Secret));
        var delivery = Href.Matches(await browser.Page($"/Admin/Qr/DeliverySheet?eventId={club.EventId}")).Select(m => m.Groups[1].Value).Single();
        Assert.True(QrTokenHelper.ValidateScoped(Token(delivery), "delivery", club.EventId, Secret));
        var station = Href.Matches(await browser.Page($"/Admin/Qr/StationSheet/{club.GrillStationId}")).Select(m => m.Groups[1].Value).Single();
        Assert.True(QrTokenHelper.ValidateScoped(Token(station), "station", club.GrillStationId, Secret));
        // The grill station's token fails for the bar station, so a station token only opens the
        // station it was issued for.
        Assert.False(QrTokenHelper.ValidateScoped(Token(station), "station", club.BarStationId, Secret));
    }

    [Fact]
    public async Task Payment_method_selection_is_saved_and_an_assigned_inactive_one_stays_listed()
    {
        var club = await app.ClubAsync();
        await app.InTenant(club.TenantId, async s =>
        {
            // TWINT is set inactive while it is still assigned to the event.
            await s.GetRequiredService<PaymentMethodService>().UpdateAsync(club.TwintId, "TWINT", false);
            return 0;
        });
        var browser = await app.SignedIn(club.AdminEmail, Seed.Password);
        var url = $"/Admin/EventPaymentMethods?eventId={club.EventId}";

        var page = await browser.Page(url);
        // An inactive method that is still assigned stays listed and is marked inactive.
        Assert.Contains(club.TwintId.ToString(), page);
        Assert.Contains("inaktiv", page);

        // Posting only cash replaces the assignment, so TWINT is unassigned.
        var saved = await browser.Submit(url, url, ("MethodIds", club.CashId.ToString()));
        Assert.Equal(url, saved.Location());
        Assert.Equal([club.CashId], await app.Db(db => db.EventPaymentMethods.IgnoreQueryFilters()
            .Where(m => m.EventId == club.EventId).Select(m => m.PaymentMethodId).ToListAsync()));
        // Once TWINT is unassigned and inactive, it is no longer offered on the page.
        Assert.DoesNotContain(club.TwintId.ToString(), await browser.Page(url));
    }
}
