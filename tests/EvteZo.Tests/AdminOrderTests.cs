/*
 * Tests the admin's orders list, live dashboard and reports against orders placed through the
 * TestApp fixture. Actions on the list are posted through Post, which adds the order id, the event
 * id and page 1. Their result is then read as a message on the list page. SeveralStatesAsync moves
 * five orders into distinct states by calling BoardService and OrderService directly, and the
 * dashboard and report tests compare Flat page text against figures worked out from those orders.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

/// <summary>Club admin: orders list (J22), live dashboard (J23) and reports (J24).</summary>
public class AdminOrderTests(TestApp app) : IClassFixture<TestApp>
{
    [Fact]
    public async Task Admin_pays_mails_receipt_and_cancels_from_the_orders_list()
    {
        using var smtp = await app.SystemSmtpAsync();
        var club = await app.ClubAsync();
        // The club is switched to the system SMTP settings so receipts reach the local test
        // server.
        await app.UseSystemSmtpAsync(club);
        var beer = await app.OrderAsync(club, (club.BeerId, 2));
        var sausage = await app.OrderAsync(club, (club.SausageId, 3));
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);
        var list = $"/Admin/Orders?eventId={club.EventId}";
        var html = await browser.Page(list);
        // The first order of the event is numbered 1, and the pay form offers the method
        // club.TwintId.
        Assert.Contains("#1", html);
        Assert.Contains($"value=\"{club.TwintId}\"", html);

        // A receipt is refused while the order is unpaid.
        var refused = await Post(browser, list, "SendReceipt", beer, club.EventId, ("recipient", "gast@test.local"));
        // A refused action still redirects to the list, keeping eventId and the page=1 sent by
        // Post.
        Assert.Equal($"/Admin/Orders?eventId={club.EventId}&page=1", refused.Location());
        Assert.Contains("Eine Quittung ist erst nach der Bezahlung möglich.", await browser.Text(list));
        // ReceivedEmailCount 0 shows that the refusal sent nothing.
        Assert.Equal(0, smtp.ReceivedEmailCount);

        // Pay with a method: it is stored on the order.
        await Post(browser, list, "Pay", beer, club.EventId, ("paymentMethodId", club.TwintId.ToString()));
        var paid = await app.Db(db => db.Orders.IgnoreQueryFilters().SingleAsync(o => o.Id == beer));
        Assert.True(paid.IsPaid);
        Assert.Equal(club.TwintId, paid.PaymentMethodId);

        // The recipient is posted with blanks around it; both the message and the mail show it
        // trimmed.
        await Post(browser, list, "SendReceipt", beer, club.EventId, ("recipient", " gast@test.local "));
        Assert.Contains("Die Quittung wurde an gast@test.local versendet.", await browser.Text(list));
        var mail = Assert.Single(await smtp.Mails());
        Assert.Equal("gast@test.local", mail.ToAddresses.Single().Address);
        // The subject starts with ReceiptService.SubjectPrefix followed by order number 1.
        Assert.StartsWith(ReceiptService.SubjectPrefix + "1", mail.Subject);

        // Cancel gives the stock back; a second cancel is refused.
        await Post(browser, list, "Cancel", sausage, club.EventId);
        Assert.Contains("Bestellung wurde storniert.", await browser.Text(list));
        // Cancelling the three-sausage order returns its three units, bringing AvailableQuantity
        // back to 5.
        Assert.Equal(5, await app.Db(db => db.EventArticles.IgnoreQueryFilters().Where(e => e.Id == club.SausageId).Select(e => e.AvailableQuantity).SingleAsync()));
        await Post(browser, list, "Cancel", sausage, club.EventId);
        Assert.Contains("Bestellung ist bereits storniert.", await browser.Text(list));
    }

    [Fact]
    public async Task Pay_on_an_order_of_another_club_or_event_is_not_found()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        var foreign = await app.OrderAsync(other, (other.BeerId, 1));
        var own = await app.OrderAsync(club, (club.BeerId, 1));
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);
        var list = $"/Admin/Orders?eventId={club.EventId}";

        // All mismatches give 404: a foreign order under the own event, a foreign order under its
        // own event, an own order under the other event, and the other event's list. Afterwards
        // neither order is paid.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(browser, list, "Pay", foreign, club.EventId)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(browser, list, "Pay", foreign, other.EventId)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(browser, list, "Pay", own, other.EventId)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/Admin/Orders?eventId={other.EventId}")).StatusCode);
        Assert.False(await app.Db(db => db.Orders.IgnoreQueryFilters().AnyAsync(o => (o.Id == foreign || o.Id == own) && o.IsPaid)));
    }

    [Fact]
    public async Task Dashboard_counts_orders_stations_and_revenue()
    {
        var club = await app.ClubAsync();
        await SeveralStatesAsync(club);
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);

        var page = await browser.Page($"/Admin/Dashboard?eventId={club.EventId}");
        Assert.Contains("id=\"dashboardData\"", page);
        Assert.Contains("WatchEvent", page);

        var data = Flat(await browser.Page($"/Admin/Dashboard/Data?eventId={club.EventId}"));
        Assert.Contains("Bestellungen 5 Offen 3 Fertig 1 Ausgeliefert 1 Storniert 1", data);
        // Revenue leaves out the cancelled #4. Four beers at 4.50 plus three sausages at 6.00 make
        // 18.00 + 18.00 = 36.00. The paid part is #2 at 4.50 plus #3 at 12.00, which is 16.50.
        Assert.Contains("Umsatz (ohne Stornierungen) CHF 36.00 Davon bezahlt CHF 16.50", data);
        // Bar: #1 and #5 new, #2 ready; Grill: #5 in preparation, #3 delivered and so not counted.
        Assert.Contains("Bar 2 0 1 CHF 4.50 CHF 13.50", data);
        Assert.Contains("Grill 0 1 0 CHF 12.00 CHF 6.00", data);
    }

    [Fact]
    public async Task Report_lists_sales_totals_revenue_per_method_and_csv_without_cancelled_orders()
    {
        var club = await app.ClubAsync();
        await SeveralStatesAsync(club);
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);

        Assert.Contains($"/Admin/Reports/Csv?eventId={club.EventId}", await browser.Page("/Admin/Reports"));

        var report = Flat(await browser.Page($"/Admin/Reports/Event?eventId={club.EventId}"));
        // Cancelled #4 is left out, so four orders are counted. Per-method revenue holds only the
        // two paid orders: #3 by club.TwintId at 12.00 and #2 in cash at 4.50.
        Assert.Contains("4 Bestellungen", report);
        Assert.Contains("Essen Wurst 3 CHF 18.00 Getränke Bier 4 CHF 18.00 Total 7 CHF 36.00", report);
        Assert.Contains("Zahlungsmittel Umsatz TWINT CHF 12.00 Bar CHF 4.50", report);

        var csv = await browser.GetAsync($"/Admin/Reports/Csv?eventId={club.EventId}");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // The file name is built from the event name and today's date, which the test also takes
        // from DateTime.Today.
        Assert.Equal($"Auswertung_Sommerfest_{DateTime.Today:yyyy-MM-dd}.csv", csv.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        var bytes = await csv.Content.ReadAsByteArrayAsync();
        // The file starts with the 3-byte UTF-8 preamble, which is cut off before comparing.
        // ReplaceLineEndings makes the check independent of the line ending written.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        // The format is semicolon-separated with dot decimals. Wurst shows 3, not 4, because
        // cancelled #4 is absent.
        Assert.Equal("Kategorie;Artikel;Anzahl;Umsatz\nEssen;Wurst;3;18.00\nGetränke;Bier;4;18.00\nTotal;;7;36.00\n",
            Encoding.UTF8.GetString(bytes[3..]).ReplaceLineEndings("\n"));

        // An unknown event id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/Admin/Reports/Event?eventId={Guid.NewGuid()}")).StatusCode);
    }

    /// <summary>
    /// #1 Bier new; #2 Bier ready and paid in cash; #3 2 Wurst delivered and paid by TWINT;
    /// #4 Wurst cancelled; #5 2 Bier + Wurst, the grill at work.
    /// </summary>
    private async Task SeveralStatesAsync(Club club)
    {
        // The orders are created one after another so they get the numbers #1 to #5 named in the
        // summary.
        await app.OrderAsync(club, (club.BeerId, 1));
        var ready = await app.OrderAsync(club, (club.BeerId, 1));
        var delivered = await app.OrderAsync(club, (club.SausageId, 2));
        var cancelled = await app.OrderAsync(club, (club.SausageId, 1));
        var working = await app.OrderAsync(club, (club.BeerId, 2), (club.SausageId, 1));
        await app.InTenant(club.TenantId, async s =>
        {
            var board = s.GetRequiredService<BoardService>();
            // #2 and #3 reach Ready first; #3 is then marked delivered, and each is paid with its
            // own method.
            await board.AdvanceAsync(club.BarStationId, ready, OrderItemStatus.Ready, "Test");
            await board.MarkPaidAsync(ready, club.CashId);
            await board.AdvanceAsync(club.GrillStationId, delivered, OrderItemStatus.Ready, "Test");
            await board.MarkDeliveredAsync(delivered);
            await board.MarkPaidAsync(delivered, club.TwintId);
            await board.AdvanceAsync(club.GrillStationId, working, OrderItemStatus.InPreparation, "Test");
            // The assertion inside the tenant scope fails the test if the admin cancel is refused.
            Assert.True((await s.GetRequiredService<OrderService>().AdminCancelOrderAsync(cancelled)).Succeeded);
            return 0;
        });
    }

    /// <summary>Posts one of the list's order forms (id, eventId, page 1 and extra fields).</summary>
    private static Task<HttpResponseMessage> Post(HttpClient browser, string list, string action, Guid id, Guid eventId,
        params (string, string)[] extra) =>
        browser.Submit(list, $"/Admin/Orders/{action}",
            [("id", id.ToString()), ("eventId", eventId.ToString()), ("page", "1"), .. extra]);

    /// <summary>The page's text without tags, with runs of white space as one blank.</summary>
    private static string Flat(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ");
}
