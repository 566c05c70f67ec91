/*
 * Drives the guest flow end to end through HTTP: a browser passes the name page, posts orders from
 * the table menu, reads the status page and its JSON state, asks for a receipt and cancels. The
 * private helpers build the order, status and cancel URLs by reusing the menu URL's query string,
 * so the table token travels with every request. Staff steps run through services inside the
 * club's tenant via Act. Results are checked both in the HTML and directly in the database, with
 * query filters ignored.
 */
using System.Net;
using System.Text.Json;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

/// <summary>J5–J8: guests order at the table, follow the order, get a receipt, cancel.</summary>
public class GuestOrderTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>A guest browser that has passed the name page; returns it with the menu's URL.</summary>
    private async Task<(HttpClient Browser, string MenuUrl)> GuestAsync(Club club)
    {
        // The first GET of the menu must redirect to the name page, because this browser has not
        // given a name yet.
        var browser = app.Browser();
        var menuUrl = await app.TableUrl(club);
        var first = await browser.GetAsync(menuUrl);
        Assert.Equal(HttpStatusCode.Redirect, first.StatusCode);
        var nameUrl = first.Location();
        Assert.Contains("/name?t=", nameUrl);

        // Everything after "?t=" is the table token: IndexOf finds the '?' and adding 3 skips the
        // three characters "?t=".
        var token = menuUrl[(menuUrl.IndexOf("?t=", StringComparison.Ordinal) + 3)..];
        // Posts to the form's action, which is the name URL without its query, and sends the
        // event, table and token as hidden fields along with the chosen name.
        var posted = await browser.Submit(nameUrl, nameUrl.Split('?')[0],
            ("EventId", club.EventId.ToString()), ("TableId", club.TableId.ToString()), ("Token", token), ("Name", "Anna"));
        Assert.Equal(HttpStatusCode.Redirect, posted.StatusCode);
        // After the name is accepted the guest lands back on the menu. The same client is
        // returned, so later calls continue as this guest.
        Assert.Equal(menuUrl, posted.Location());
        return (browser, menuUrl);
    }

    /// <summary>
    /// Appends the menu URL's query (from '?' on) to the order path, so the order is posted with
    /// the same table token.
    /// </summary>
    private static string OrderAction(Club club, string menuUrl) =>
        $"/o/{club.EventId}/{club.TableId}/order{menuUrl[menuUrl.IndexOf('?')..]}";

    /// <summary>
    /// A successful order or cancel redirects to the status page. The id is the text between
    /// "/o/status/" and the query string.
    /// </summary>
    private static Guid StatusOrderId(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/o/status/", response.Location());
        return Guid.Parse(response.Location()["/o/status/".Length..].Split('?')[0]);
    }

    private static string StatusUrl(Guid orderId, string menuUrl) => $"/o/status/{orderId}{menuUrl[menuUrl.IndexOf('?')..]}";

    /// <summary>Runs staff work as a request of the club.</summary>
    private Task Act(Club club, Func<IServiceProvider, Task> work) =>
        app.InTenant(club.TenantId, async s => { await work(s); return 0; });

    /// <summary>
    /// Maps each of the event's articles to its available quantity; query filters are ignored so
    /// rows are read without a tenant.
    /// </summary>
    private Task<Dictionary<Guid, int>> StockAsync(Club club) =>
        app.Db(db => db.EventArticles.IgnoreQueryFilters().Where(ea => ea.EventId == club.EventId)
            .ToDictionaryAsync(ea => ea.Id, ea => ea.AvailableQuantity));

    [Fact]
    public async Task Guest_orders_through_name_page_and_menu_and_gets_numbered_orders()
    {
        var club = await app.ClubAsync();
        var (browser, menuUrl) = await GuestAsync(club);

        var menu = await browser.Page(menuUrl);
        Assert.Contains("Hallo Anna", menu);
        Assert.Contains($"name=\"qty_{club.BeerId}\"", menu);

        // Orders two beers and one sausage with a note; together they cost 15.00.
        var placed = await browser.Submit(menuUrl, OrderAction(club, menuUrl),
            ($"qty_{club.BeerId}", "2"), ($"qty_{club.SausageId}", "1"), ("note", "ohne Senf"));
        var orderId = StatusOrderId(placed);

        var order = await app.Db(db => db.Orders.IgnoreQueryFilters().Include(o => o.Items).SingleAsync(o => o.Id == orderId));
        // Order numbers count per event and start at 1; the second order below gets 2.
        Assert.Equal(1, order.OrderNumber);
        Assert.Equal(15.00m, order.TotalAmount);
        Assert.Equal("ohne Senf", order.Note);
        Assert.Equal("Anna", order.CustomerName);
        Assert.Equal(2, order.Items.Count);
        var stock = await StockAsync(club);
        // Stock is taken when the order is placed. Beer falls from 10 to 8 and sausage from 5 to
        // 4.
        Assert.Equal(8, stock[club.BeerId]);
        Assert.Equal(4, stock[club.SausageId]);

        var status = await browser.Page(placed.Location());
        Assert.Contains("#1", status);
        Assert.Contains("Eingegangen", status);
        Assert.Contains("15.00", status);
        Assert.Contains("ohne Senf", status);
        // A new order still shows its cancel link.
        Assert.Contains($"/o/cancel/{orderId}", status);

        var second = StatusOrderId(await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "1")));
        Assert.Equal(2, await app.Db(db => db.Orders.IgnoreQueryFilters().Where(o => o.Id == second).Select(o => o.OrderNumber).SingleAsync()));

        // The menu lists this browser's earlier orders, not those of another guest.
        await app.OrderAsync(club, (club.SausageId, 1));
        menu = await browser.Page(menuUrl);
        Assert.Contains($"data-order=\"{orderId}\"", menu);
        Assert.Contains($"data-order=\"{second}\"", menu);
        // Splitting on the marker yields one more piece than there are markers, so two orders give
        // three pieces.
        Assert.Equal(2, menu.Split("data-order=").Length - 1);
    }

    [Fact]
    public async Task Orders_that_cannot_be_served_are_refused_and_bad_links_show_invalid()
    {
        var club = await app.ClubAsync();
        var (browser, menuUrl) = await GuestAsync(club);

        // Eleven beers exceed the 10 in stock. The request is sent back to the menu, and the
        // message appears there on the next GET.
        var oversell = await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "11"));
        Assert.Equal(menuUrl, oversell.Location());
        Assert.Contains("sind nur noch 10 verfügbar.", WebUtility.HtmlDecode(await browser.Page(menuUrl)));

        // A zero quantity with only a note counts as an empty order and is refused the same way.
        var empty = await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "0"), ("note", "nichts"));
        Assert.Equal(menuUrl, empty.Location());
        Assert.Contains("Bitte mindestens einen Artikel wählen.", WebUtility.HtmlDecode(await browser.Page(menuUrl)));

        // Neither refused request created an order or changed stock.
        Assert.Equal(0, await app.Db(db => db.Orders.IgnoreQueryFilters().CountAsync(o => o.EventId == club.EventId)));
        Assert.Equal(10, (await StockAsync(club))[club.BeerId]);

        const string invalid = "Dieser Link ist ungültig";
        // Replaces the last three characters of the token, so the link keeps its form but no
        // longer matches.
        var badToken = menuUrl[..^3] + "xyz";
        Assert.Contains(invalid, await browser.Page(badToken));
        Assert.Contains(invalid, await browser.Page($"/o/{club.EventId}/{Guid.NewGuid()}{menuUrl[menuUrl.IndexOf('?')..]}"));

        // In both Draft and Closed events the menu and the name page show the invalid-link page,
        // while only an open event serves them.
        foreach (var status in new[] { EventStatus.Draft, EventStatus.Closed })
        {
            await Act(club, s => s.GetRequiredService<EventService>().SetStatusAsync(club.EventId, status));
            Assert.Contains(invalid, await browser.Page(menuUrl));
            Assert.Contains(invalid, await browser.Page(menuUrl.Replace("?t=", "/name?t=")));
        }
    }

    [Fact]
    public async Task Status_state_reports_status_payment_and_delivered_items()
    {
        var club = await app.ClubAsync();
        var (browser, menuUrl) = await GuestAsync(club);
        var orderId = StatusOrderId(await browser.Submit(menuUrl, OrderAction(club, menuUrl),
            ($"qty_{club.BeerId}", "1"), ($"qty_{club.SausageId}", "1")));
        // The JSON state endpoint sits at the status path plus "/state", with the same token.
        var stateUrl = StatusUrl(orderId, menuUrl).Replace("?t=", "/state?t=");

        async Task<JsonElement> State() => JsonDocument.Parse(await browser.Page(stateUrl)).RootElement;
        var state = await State();
        Assert.Equal("New", state.GetProperty("status").GetString());
        Assert.False(state.GetProperty("isPaid").GetBoolean());
        Assert.False(state.GetProperty("partiallyDelivered").GetBoolean());

        // The bar finishes the beer and it is brought: the order is partly delivered.
        await Act(club, async s =>
        {
            var board = s.GetRequiredService<BoardService>();
            // The bar readies and delivers only its own item (the beer), and the cash desk marks
            // the order paid, while the sausage is still open.
            await board.AdvanceAsync(club.BarStationId, orderId, OrderItemStatus.Ready, "Bar");
            await board.MarkStationDeliveredAsync(orderId, club.BarStationId);
            await board.MarkPaidAsync(orderId, club.CashId);
        });
        var beerItem = await app.Db(db => db.OrderItems.IgnoreQueryFilters()
            .SingleAsync(i => i.OrderId == orderId && i.EventArticleId == club.BeerId));

        state = await State();
        Assert.Equal("InProgress", state.GetProperty("status").GetString());
        Assert.True(state.GetProperty("isPaid").GetBoolean());
        Assert.True(state.GetProperty("partiallyDelivered").GetBoolean());
        // Only the beer's item id is listed as delivered, so the order counts as partly delivered
        // while its status stays InProgress.
        Assert.Equal([beerItem.Id.ToString()], state.GetProperty("deliveredItemIds").EnumerateArray().Select(e => e.GetString()));

        var page = await browser.Page(StatusUrl(orderId, menuUrl));
        Assert.Contains("Bezahlt", page);
        // A paid order no longer offers cancelling.
        Assert.DoesNotContain($"/o/cancel/{orderId}", page);

        // For the JSON endpoint a wrong token gives 401 instead of the invalid-link page.
        var unauthorized = await browser.GetAsync(stateUrl[..^3] + "xyz");
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
    }

    [Fact]
    public async Task Receipt_is_mailed_only_for_a_paid_order_and_logged()
    {
        using var smtp = await app.SystemSmtpAsync();
        var club = await app.ClubAsync();
        var (browser, menuUrl) = await GuestAsync(club);
        var orderId = StatusOrderId(await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "2")));
        var statusUrl = StatusUrl(orderId, menuUrl);
        var receiptUrl = statusUrl.Replace("?t=", "/receipt?t=");

        // Receipts are refused while the order is unpaid: the guest is redirected to the status
        // page with a message, and no mail is sent.
        var unpaid = await browser.Submit(statusUrl, receiptUrl, ("recipient", "gast@test.local"));
        Assert.Equal(statusUrl, unpaid.Location());
        Assert.Contains("Eine Quittung ist erst nach der Bezahlung möglich.", WebUtility.HtmlDecode(await browser.Page(statusUrl)));
        Assert.Empty(smtp.ReceivedEmail);

        await Act(club, s => s.GetRequiredService<BoardService>().MarkPaidAsync(orderId, club.TwintId));
        // A club made by the platform admin has no mail server until it opts into the system one.
        await browser.Submit(statusUrl, receiptUrl, ("recipient", "gast@test.local"));
        Assert.Contains("Die Quittung konnte nicht versendet werden", WebUtility.HtmlDecode(await browser.Page(statusUrl)));
        Assert.Empty(smtp.ReceivedEmail);
        await app.UseSystemSmtpAsync(club);
        // Padding spaces around the recipient are trimmed, since the mail goes to the bare
        // address.
        var sent = await browser.Submit(statusUrl, receiptUrl, ("recipient", " gast@test.local "));
        Assert.Equal(statusUrl, sent.Location());
        Assert.Contains("Die Quittung wurde an gast@test.local versendet.", await browser.Page(statusUrl));

        var mail = Assert.Single(await smtp.Mails());
        Assert.Contains("Quittung Bestellung #1", mail.Subject);
        Assert.Equal("gast@test.local", mail.ToAddresses.Single().Address);
        var logs = await app.Db(db => db.MailLogs.Where(l => l.ToAddress == "gast@test.local" && l.TenantId == club.TenantId)
            .OrderBy(l => l.CreatedAt).ToListAsync());
        // Ordering by creation time gives the failed attempt first and the sent receipt second.
        Assert.Equal([MailStatus.Failed, MailStatus.Sent], logs.Select(l => l.Status));
        var log = logs[1];
        // The order was paid with the TWINT method, and the receipt body names it.
        Assert.Contains("TWINT", log.Body);
    }

    [Fact]
    public async Task Guest_cancels_a_new_order_but_not_one_a_station_accepted()
    {
        var club = await app.ClubAsync();
        var (browser, menuUrl) = await GuestAsync(club);
        var first = StatusOrderId(await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "3")));
        var second = StatusOrderId(await browser.Submit(menuUrl, OrderAction(club, menuUrl), ($"qty_{club.BeerId}", "2")));
        // Two orders of 3 and 2 beers take stock from 10 to 5.
        Assert.Equal(5, (await StockAsync(club))[club.BeerId]);

        var firstUrl = StatusUrl(first, menuUrl);
        var cancelled = await browser.Submit(firstUrl, $"/o/cancel/{first}{menuUrl[menuUrl.IndexOf('?')..]}");
        Assert.Equal(firstUrl, cancelled.Location());
        var page = await browser.Page(firstUrl);
        Assert.Contains("Storniert", page);
        Assert.DoesNotContain($"/o/cancel/{first}", page);
        // Cancelling a new order returns its 3 beers, so stock rises from 5 to 8.
        Assert.Equal(8, (await StockAsync(club))[club.BeerId]);

        // Once a station puts an item in preparation, the order moves to InProgress and can no
        // longer be cancelled by the guest.
        await Act(club, s => s.GetRequiredService<BoardService>()
            .AdvanceAsync(club.BarStationId, second, OrderItemStatus.InPreparation, "Bar"));
        var secondUrl = StatusUrl(second, menuUrl);
        // As from a page still showing the button from before the station accepted the order.
        var refused = await browser.Submit(secondUrl, $"/o/cancel/{second}{menuUrl[menuUrl.IndexOf('?')..]}");
        Assert.Equal(secondUrl, refused.Location());
        Assert.Contains("wird bereits zubereitet und kann nicht mehr storniert werden.", WebUtility.HtmlDecode(await browser.Page(secondUrl)));
        Assert.Equal(OrderStatus.InProgress, await app.Db(db => db.Orders.IgnoreQueryFilters().Where(o => o.Id == second).Select(o => o.Status).SingleAsync()));
        // The refused cancel leaves the order InProgress and stock at 8.
        Assert.Equal(8, (await StockAsync(club))[club.BeerId]);
    }
}
