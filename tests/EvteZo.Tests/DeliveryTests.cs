/*
 * Tests the delivery pages opened through a signed link that holds a token for one event, and the
 * crew delivery pages a signed-in club admin uses. LinkAsync builds that link with QrCodeService
 * and an empty base, so it gets a relative path, and keeps the token query for the data, action
 * and sub-pages. Advance moves an order's items at the given stations through BoardService, and
 * OrderOf reads an order with its table regardless of tenant. Count counts a marker in HTML. Each
 * test checks the page or status first and then the stored order.
 */
using System.Net;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

/// <summary>The signed delivery link (/d/{eventId}?t=) and the crew delivery of a club admin.</summary>
public class DeliveryTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>The delivery page of the club's event and the query with its token ("?t=...").</summary>
    private async Task<(string Page, string Q)> LinkAsync(Club club)
    {
        // With an empty base the link is just the path and query. The slice from the first '?' is
        // the token query reused on every sub-route.
        var url = await app.InTenant(null, s => Task.FromResult(s.GetRequiredService<QrCodeService>().BuildDeliveryUrl("", club.EventId)));
        return (url, url[url.IndexOf('?')..]);
    }

    private Task Advance(Club club, Guid orderId, OrderItemStatus target, params Guid[] stations) =>
        app.InTenant(club.TenantId, async s =>
        {
            foreach (var station in stations)
                await s.GetRequiredService<BoardService>().AdvanceAsync(station, orderId, target, "Crew");
            return true;
        });

    private Task<EvteZo.Dal.Entities.Order> OrderOf(Guid id) =>
        app.Db(db => db.Orders.IgnoreQueryFilters().Include(o => o.Table).SingleAsync(o => o.Id == id));

    /// <summary>
    /// Splitting on the marker gives one more piece than there are occurrences, so Count("a-b-c",
    /// "-") is 2.
    /// </summary>
    private static int Count(string html, string part) => html.Split(part).Length - 1;

    [Fact]
    public async Task Ready_units_are_listed_per_station_and_the_order_is_delivered_once_all_are()
    {
        var club = await app.ClubAsync();
        var (page, q) = await LinkAsync(club);
        var browser = app.Browser();
        // Two beers and one sausage put items on both the bar and the grill station.
        var orderId = await app.OrderAsync(club, (club.BeerId, 2), (club.SausageId, 1));

        var html = await browser.Page(page);
        // The page embeds its data URL with the same token. That URL is HTML-encoded in the
        // markup, which is why the page is decoded first.
        Assert.Contains($"/d/{club.EventId}/data{q}", WebUtility.HtmlDecode(html));
        Assert.Contains("TWINT", html);
        Assert.Contains("nichts zum Ausliefern", await browser.Page($"/d/{club.EventId}/data{q}"));

        // Once both stations report Ready, the data view lists one entry per station, each with a
        // data-delivered marker.
        await Advance(club, orderId, OrderItemStatus.Ready, club.BarStationId, club.GrillStationId);
        var data = await browser.Page($"/d/{club.EventId}/data{q}");
        Assert.Equal(2, Count(data, "data-delivered "));
        Assert.Contains("Bar", data);
        Assert.Contains("Grill", data);
        Assert.Contains("js-mark", data);
        Assert.Contains("weitere Teile", data);

        // Delivering only the bar part answers 200 and leaves the order undelivered, while the
        // grill part stays listed.
        var bar = await browser.Submit(page, $"/d/{club.EventId}/delivered{q}",
            ("orderId", orderId.ToString()), ("stationId", club.BarStationId.ToString()));
        Assert.Equal(HttpStatusCode.OK, bar.StatusCode);
        Assert.NotEqual(OrderStatus.Delivered, (await OrderOf(orderId)).Status);
        data = await browser.Page($"/d/{club.EventId}/data{q}");
        Assert.Equal(1, Count(data, "data-delivered "));
        Assert.Contains("Grill", data);

        // Delivering the last station's part sets the order to Delivered and empties the list.
        await browser.Submit(page, $"/d/{club.EventId}/delivered{q}",
            ("orderId", orderId.ToString()), ("stationId", club.GrillStationId.ToString()));
        Assert.Equal(OrderStatus.Delivered, (await OrderOf(orderId)).Status);
        Assert.Contains("nichts zum Ausliefern", await browser.Page($"/d/{club.EventId}/data{q}"));

        // Without delivery tracking a ready order counts as delivered: the page shows no list.
        var quick = await app.ClubAsync(skipDeliveryTracking: true);
        var (quickPage, quickQ) = await LinkAsync(quick);
        var quickOrder = await app.OrderAsync(quick, (quick.BeerId, 1));
        await Advance(quick, quickOrder, OrderItemStatus.Ready, quick.BarStationId);
        html = await browser.Page(quickPage);
        Assert.Contains("nicht erfasst", html);
        Assert.DoesNotContain("deliveryBoard", html);
        Assert.Contains("nichts zum Ausliefern", await browser.Page($"/d/{quick.EventId}/data{quickQ}"));
    }

    [Fact]
    public async Task Paid_stores_the_chosen_method_and_none_when_several_are_offered_and_none_chosen()
    {
        var club = await app.ClubAsync();
        var (page, q) = await LinkAsync(club);
        var browser = app.Browser();
        var withMethod = await app.OrderAsync(club, (club.BeerId, 1));
        var without = await app.OrderAsync(club, (club.BeerId, 1));

        // The chosen method is stored. An empty paymentMethodId still marks the order paid, but
        // with no method.
        var paid = await browser.Submit(page, $"/d/{club.EventId}/paid{q}",
            ("orderId", withMethod.ToString()), ("paymentMethodId", club.TwintId.ToString()));
        Assert.Equal(HttpStatusCode.OK, paid.StatusCode);
        await browser.Submit(page, $"/d/{club.EventId}/paid{q}", ("orderId", without.ToString()), ("paymentMethodId", ""));

        var first = await OrderOf(withMethod);
        Assert.True(first.IsPaid);
        Assert.Equal(club.TwintId, first.PaymentMethodId);
        var second = await OrderOf(without);
        Assert.True(second.IsPaid);
        Assert.Null(second.PaymentMethodId);
    }

    [Fact]
    public async Task New_order_finds_the_table_exactly_or_by_its_digits_and_refuses_unknown_or_ambiguous_labels()
    {
        var club = await app.ClubAsync();
        var (_, q) = await LinkAsync(club);
        // N-7 and S-7 share the digit 7, so a search by digits alone is ambiguous.
        await app.InTenant(club.TenantId, async s =>
        {
            var events = s.GetRequiredService<EventService>();
            await events.AddTableAsync(club.EventId, "N-7");
            await events.AddTableAsync(club.EventId, "S-7");
            return true;
        });
        var browser = app.Browser();
        var form = $"/d/{club.EventId}/new{q}";
        var html = await browser.Page(form);
        Assert.Contains($"name=\"qty_{club.BeerId}\"", html);
        Assert.Contains("name=\"table\"", html);

        // The cases are an exact label in other case, digits matching one table, an exact label
        // with a prefix, digits matching two tables, and an unknown number. A null found means the
        // input is refused.
        foreach (var (input, found) in new[] { ("tisch 1", "Tisch 1"), ("1", "Tisch 1"), ("N-7", "N-7"), ("7", null), ("99", null) })
        {
            var before = await app.Db(db => db.Orders.IgnoreQueryFilters().CountAsync(o => o.EventId == club.EventId));
            // Every submit redirects. Success and refusal are told apart only by the next page and
            // the order count.
            var response = await browser.Submit(form, form, ("table", input), ($"qty_{club.BeerId}", "2"));
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            var next = WebUtility.HtmlDecode(await browser.Page(response.Location()));
            var orders = await app.Db(db => db.Orders.IgnoreQueryFilters().Include(o => o.Table)
                .Where(o => o.EventId == club.EventId).OrderBy(o => o.OrderNumber).ToListAsync());
            if (found is null)
            {
                Assert.Equal(before, orders.Count);
                Assert.Contains("wurde nicht gefunden", next);
                // A refused input is echoed back into the table field.
                Assert.Contains($"value=\"{input}\"", next);
            }
            else
            {
                Assert.Equal(before + 1, orders.Count);
                Assert.Equal(found, orders[^1].Table.Label);
                // Orders created from this page carry no customer name.
                Assert.Null(orders[^1].CustomerName);
                Assert.Contains($"#{orders[^1].OrderNumber} für {found} wurde erstellt", next);
            }
        }
    }

    [Fact]
    public async Task Open_payments_lists_unpaid_orders_and_pays_one()
    {
        var club = await app.ClubAsync();
        var (_, q) = await LinkAsync(club);
        var orderId = await app.OrderAsync(club, (club.SausageId, 2));
        var number = (await OrderOf(orderId)).OrderNumber;
        var browser = app.Browser();
        var list = $"/d/{club.EventId}/payments{q}";

        var html = await browser.Page(list);
        Assert.Contains($"#{number}", html);
        Assert.Contains(club.TableLabel, html);
        // The open-payments list shows the order number, its table and a choice of payment method.
        Assert.Contains("name=\"paymentMethodId\"", html);

        var pay = await browser.Submit(list, $"/d/{club.EventId}/pay{q}",
            ("orderId", orderId.ToString()), ("paymentMethodId", club.CashId.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, pay.StatusCode);
        var after = await browser.Page(pay.Location());
        Assert.Contains("als bezahlt markiert", after);
        // After the only open order is paid, the list reports that all orders are paid.
        Assert.Contains("Alle Bestellungen sind bezahlt", after);
        Assert.Equal(club.CashId, (await OrderOf(orderId)).PaymentMethodId);
    }

    [Fact]
    public async Task Table_view_cancels_a_new_order_and_refuses_once_a_station_accepted()
    {
        var club = await app.ClubAsync();
        var (_, q) = await LinkAsync(club);
        var fresh = await app.OrderAsync(club, (club.BeerId, 1));
        var started = await app.OrderAsync(club, (club.SausageId, 1));
        // The grill starts on the second order, so only the first can still be cancelled, and the
        // table view offers exactly one cancel form.
        await Advance(club, started, OrderItemStatus.InPreparation, club.GrillStationId);
        var browser = app.Browser();
        var view = $"/d/{club.EventId}/table{q}&table={Uri.EscapeDataString(club.TableLabel)}";

        var html = await browser.Page(view);
        Assert.Equal(1, Count(html, "name=\"orderId\""));
        Assert.Contains("Stornierung nicht möglich", html);

        var cancel = await browser.Submit(view, $"/d/{club.EventId}/cancel{q}",
            ("orderId", fresh.ToString()), ("table", club.TableLabel));
        Assert.Equal(HttpStatusCode.Redirect, cancel.StatusCode);
        Assert.Contains("wurde storniert", await browser.Page(cancel.Location()));
        Assert.Equal(OrderStatus.Cancelled, (await OrderOf(fresh)).Status);

        // No cancellable order is left on the table view, so the form token comes from another page.
        var refused = await browser.Submit($"/d/{club.EventId}/new{q}", $"/d/{club.EventId}/cancel{q}",
            ("orderId", started.ToString()), ("table", club.TableLabel));
        // The refused cancel still redirects. Its message is on the next page, and the order stays
        // in progress.
        Assert.Contains("bereits zubereitet", await browser.Page(refused.Location()));
        Assert.Equal(OrderStatus.InProgress, (await OrderOf(started)).Status);
    }

    [Fact]
    public async Task Wrong_token_or_an_order_of_another_event_is_refused()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        var (page, q) = await LinkAsync(club);
        var (_, otherQ) = await LinkAsync(other);
        var otherOrder = await app.OrderAsync(other, (other.BeerId, 1));
        var browser = app.Browser();

        // A token is bound to its event. Another event's token or a made-up one shows an
        // invalid-link page, and the data and post endpoints answer 401.
        Assert.Contains("ungültig", await browser.Page($"/d/{club.EventId}{otherQ}"));
        Assert.Contains("ungültig", await browser.Page($"/d/{club.EventId}/payments?t=falsch"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync($"/d/{club.EventId}/data{otherQ}")).StatusCode);
        var wrong = await browser.Submit(page, $"/d/{club.EventId}/paid{otherQ}", ("orderId", otherOrder.ToString()));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // A valid token does not reach an order of another event: the post gets 401 and that order
        // stays unpaid.
        var foreign = await browser.Submit(page, $"/d/{club.EventId}/paid{q}", ("orderId", otherOrder.ToString()));
        Assert.Equal(HttpStatusCode.Unauthorized, foreign.StatusCode);
        Assert.False((await OrderOf(otherOrder)).IsPaid);
    }

    [Fact]
    public async Task Crew_delivery_lets_the_club_admin_deliver_and_take_payment()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        var orderId = await app.OrderAsync(club, (club.BeerId, 1));
        await Advance(club, orderId, OrderItemStatus.Ready, club.BarStationId);
        var browser = await app.SignedIn(club.AdminEmail, club.AdminPassword);

        // The admin's crew overview links to the club's event, and the event page loads its list
        // from Data/{eventId}.
        Assert.Contains($"/Crew/Delivery/Event/{club.EventId}", await browser.Page("/Crew/Delivery"));
        var page = $"/Crew/Delivery/Event/{club.EventId}";
        Assert.Contains($"/Crew/Delivery/Data/{club.EventId}", await browser.Page(page));
        Assert.Equal(1, Count(await browser.Page($"/Crew/Delivery/Data/{club.EventId}"), "data-delivered "));

        // Paid with cash and Delivered for the bar station both answer 200 and leave a paid,
        // delivered order that carries the cash method.
        var paid = await browser.Submit(page, $"/Crew/Delivery/Paid/{club.EventId}",
            ("orderId", orderId.ToString()), ("paymentMethodId", club.CashId.ToString()));
        Assert.Equal(HttpStatusCode.OK, paid.StatusCode);
        var delivered = await browser.Submit(page, $"/Crew/Delivery/Delivered/{club.EventId}",
            ("orderId", orderId.ToString()), ("stationId", club.BarStationId.ToString()));
        Assert.Equal(HttpStatusCode.OK, delivered.StatusCode);
        var order = await OrderOf(orderId);
        Assert.Equal((OrderStatus.Delivered, true, club.CashId), (order.Status, order.IsPaid, order.PaymentMethodId));

        // Another club's event gives 404, and a client that is not signed in is redirected instead
        // of seeing the page.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync($"/Crew/Delivery/Event/{other.EventId}")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await app.Browser().GetAsync(page)).StatusCode);
    }
}
