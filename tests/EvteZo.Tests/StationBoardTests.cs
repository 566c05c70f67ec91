/*
 * Drives the order workflow through two kinds of board: the token link of a station and the crew
 * board a signed-in club admin reaches. Helpers turn one station link into its data and button
 * URLs and read orders straight from the database, so each press can be checked against the stored
 * item and order status. Every test creates its own club and orders through the fixture, so no
 * test depends on rows another left behind.
 */
using System.Net;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace EvteZo.Tests;

public class StationBoardTests(TestApp app) : IClassFixture<TestApp>
{
    /// <summary>
    /// With an empty first argument the link is relative, of the form /b/{stationId}?t={token}, the
    /// same shape the hand-built link in the refusal test uses.
    /// </summary>
    private Task<string> StationUrl(Guid stationId) =>
        app.InTenant(null, s => Task.FromResult(s.GetRequiredService<QrCodeService>().BuildStationUrl("", stationId)));

    /// <summary>POSTs a board button (accept/complete/back/cancel) of the station link.</summary>
    private static Task<HttpResponseMessage> Press(HttpClient browser, string url, string action, Guid orderId)
    {
        // For "/b/X?t=abc" and "accept" this yields the path "/b/X" and the query "?t=abc", so the
        // post goes to "/b/X/accept?t=abc" with the token kept; a link without '?' makes these
        // ranges fail.
        var query = url[url.IndexOf('?')..];
        var path = url[..url.IndexOf('?')];
        return browser.Submit(url, $"{path}/{action}{query}", ("orderId", orderId.ToString()));
    }

    /// <summary>
    /// Global query filters are switched off so any club's order can be read, the foreign one
    /// included, and items are loaded for the per-item status checks.
    /// </summary>
    private Task<Order> Order(Guid id) =>
        app.Db(db => db.Orders.IgnoreQueryFilters().Include(o => o.Items).SingleAsync(o => o.Id == id));

    /// <summary>
    /// "/b/X?t=abc" becomes "/b/X/data?t=abc", the endpoint that serves the order cards.
    /// </summary>
    private static string Data(string url) => url.Replace("?t=", "/data?t=");

    [Fact]
    public async Task Station_link_accepts_completes_steps_back_and_cancels()
    {
        var club = await app.ClubAsync();
        // Two beers and one sausage, so the order has one item the bar handles and one the grill
        // handles.
        var orderId = await app.OrderAsync(club, (club.BeerId, 2), (club.SausageId, 1));
        var bar = await StationUrl(club.BarStationId);
        var grill = await StationUrl(club.GrillStationId);
        var browser = app.Browser();

        Assert.Contains("Bar", await browser.Page(bar));
        // A station sees only the items of its categories.
        var cards = await browser.Page(Data(bar));
        Assert.Contains("Bier", cards);
        Assert.DoesNotContain("Wurst", cards);
        Assert.Contains("data-action=\"accept\"", cards);
        Assert.Contains("data-action=\"cancel\"", cards);

        // Accepting at the bar touches only the drinks item, which gets InPreparation and the
        // station name as PreparedBy; the food item stays New, yet the order already counts as
        // InProgress.
        Assert.Equal(HttpStatusCode.OK, (await Press(browser, bar, "accept", orderId)).StatusCode);
        var order = await Order(orderId);
        var beer = order.Items.Single(i => i.CategoryId == club.DrinksId);
        Assert.Equal((OrderItemStatus.InPreparation, "Bar"), (beer.Status, beer.PreparedBy));
        Assert.Equal(OrderItemStatus.New, order.Items.Single(i => i.CategoryId == club.FoodId).Status);
        Assert.Equal(OrderStatus.InProgress, order.Status);
        // Once an item is accepted the card offers complete and back, and cancel disappears.
        cards = await browser.Page(Data(bar));
        Assert.Contains("data-action=\"complete\"", cards);
        Assert.Contains("data-action=\"back\"", cards);
        Assert.DoesNotContain("data-action=\"cancel\"", cards);

        await Press(browser, bar, "complete", orderId);
        await Press(browser, grill, "accept", orderId);
        await Press(browser, grill, "complete", orderId);
        // Only after both stations completed their items is the whole order Ready.
        order = await Order(orderId);
        Assert.All(order.Items, i => Assert.Equal(OrderItemStatus.Ready, i.Status));
        Assert.Equal(OrderStatus.Ready, order.Status);
        // A Ready item offers no complete button any more.
        Assert.DoesNotContain("data-action=\"complete\"", await browser.Page(Data(grill)));

        // Back steps one step: Ready -> InPreparation, then InPreparation -> New without PreparedBy.
        await Press(browser, grill, "back", orderId);
        order = await Order(orderId);
        Assert.Equal(OrderItemStatus.InPreparation, order.Items.Single(i => i.CategoryId == club.FoodId).Status);
        Assert.Equal(OrderStatus.InProgress, order.Status);
        await Press(browser, grill, "back", orderId);
        // The second back returns the item to New and also clears PreparedBy.
        var sausage = (await Order(orderId)).Items.Single(i => i.CategoryId == club.FoodId);
        Assert.Equal((OrderItemStatus.New, (string?)null), (sausage.Status, sausage.PreparedBy));

        // A separate untouched order is used for cancel, since cancel is only offered while items
        // are still New.
        var fresh = await app.OrderAsync(club, (club.BeerId, 1));
        Assert.Equal(HttpStatusCode.OK, (await Press(browser, bar, "cancel", fresh)).StatusCode);
        Assert.Equal(OrderStatus.Cancelled, (await Order(fresh)).Status);
    }

    [Fact]
    public async Task Station_link_refuses_foreign_orders_wrong_tokens_and_closed_events()
    {
        var club = await app.ClubAsync();
        var other = await app.ClubAsync();
        var foreign = await app.OrderAsync(other, (other.BeerId, 1));
        var bar = await StationUrl(club.BarStationId);
        var browser = app.Browser();

        // An order of another club is refused with 401 for both buttons and keeps its status.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Press(browser, bar, "accept", foreign)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Press(browser, bar, "cancel", foreign)).StatusCode);
        Assert.Equal(OrderStatus.New, (await Order(foreign)).Status);

        // The grill's token does not open the bar.
        var grillToken = (await StationUrl(club.GrillStationId)).Split("?t=")[1];
        var wrong = $"/b/{club.BarStationId}?t={grillToken}";
        // The page answers with a readable refusal message, while the data endpoint answers 401.
        Assert.Contains("ungültig", await browser.Page(wrong));
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync(Data(wrong))).StatusCode);

        // The lambda returns true only because InTenant expects a result.
        await app.InTenant(club.TenantId, async s =>
        {
            await s.GetRequiredService<EventService>().SetStatusAsync(club.EventId, EventStatus.Closed);
            return true;
        });
        // Closing the event invalidates the bar's otherwise valid link.
        Assert.Contains("ungültig", await browser.Page(bar));
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync(Data(bar))).StatusCode);
    }

    [Fact]
    public async Task Print_mode_lists_printed_orders_and_the_backlog_without_workflow()
    {
        var club = await app.ClubAsync(skipStationTracking: true);
        var first = await app.OrderAsync(club, (club.BeerId, 1));
        var second = await app.OrderAsync(club, (club.BeerId, 2), (club.SausageId, 1));
        var bar = await StationUrl(club.BarStationId);
        var browser = app.Browser();

        Assert.Contains("data-print-mode=\"true\"", await browser.Page(bar));
        // The extra parameter is appended after the token, so the token stays the first query
        // parameter.
        var cards = await browser.Page(Data(bar) + "&after=1");
        Assert.Contains("Zuletzt gedruckt", cards);
        Assert.Contains("Bon erneut drucken", cards);
        Assert.DoesNotContain("data-action=", cards);
        Assert.DoesNotContain("Wurst", cards);
        // Highest number first: the unprinted #2 above the printed #1.
        Assert.True(cards.IndexOf("data-number=\"2\"") < cards.IndexOf("data-number=\"1\""));
        Assert.Contains("data-number=\"1\"", cards);

        // Without station tracking there is no workflow to advance.
        Assert.Equal(HttpStatusCode.OK, (await Press(browser, bar, "back", first)).StatusCode);
        var order = await Order(first);
        Assert.Equal(OrderStatus.Delivered, order.Status);
        Assert.All(order.Items, i => Assert.True(i.IsDelivered));
        Assert.Equal(OrderStatus.Delivered, (await Order(second)).Status);
    }

    [Fact]
    public async Task Crew_board_works_for_the_club_admin_only()
    {
        var club = await app.ClubAsync();
        var orderId = await app.OrderAsync(club, (club.BeerId, 1));
        var crew = await app.SignedIn(club.AdminEmail, club.AdminPassword);

        Assert.Contains("/Crew/Board", await crew.Page("/Crew/Home"));
        Assert.Contains($"/Crew/Board/Station/{club.GrillStationId}", await crew.Page("/Crew/Board"));
        var page = $"/Crew/Board/Station/{club.BarStationId}";
        Assert.Contains($"/Crew/Board/Data/{club.BarStationId}", await crew.Page(page));
        Assert.Contains("Bier", await crew.Page($"/Crew/Board/Data/{club.BarStationId}"));

        // Through the crew board PreparedBy records the admin's email instead of a station name.
        var accept = await crew.Submit(page, $"/Crew/Board/Accept/{club.BarStationId}", ("orderId", orderId.ToString()));
        Assert.Equal(HttpStatusCode.OK, accept.StatusCode);
        var beer = (await Order(orderId)).Items.Single();
        Assert.Equal((OrderItemStatus.InPreparation, club.AdminEmail), (beer.Status, beer.PreparedBy));
        var fresh = await app.OrderAsync(club, (club.BeerId, 1));
        await crew.Submit(page, $"/Crew/Board/Cancel/{club.BarStationId}", ("orderId", fresh.ToString()));
        Assert.Equal(OrderStatus.Cancelled, (await Order(fresh)).Status);

        // Another club's admin does not reach this club's station.
        var other = await app.ClubAsync();
        var otherCrew = await app.SignedIn(other.AdminEmail, other.AdminPassword);
        // A station of another club answers 404 rather than 403, for reading as well as for
        // pressing.
        Assert.Equal(HttpStatusCode.NotFound, (await otherCrew.GetAsync($"/Crew/Board/Data/{club.BarStationId}")).StatusCode);
        var foreign = await otherCrew.Submit("/Crew/Home", $"/Crew/Board/Accept/{club.BarStationId}", ("orderId", fresh.ToString()));
        Assert.Equal(HttpStatusCode.NotFound, foreign.StatusCode);

        // The platform admin is no club admin.
        var platform = await app.SignedIn(TestApp.AdminEmail, TestApp.AdminPassword);
        // The platform admin is signed in but is redirected to the access-denied page, not to the
        // login.
        var refused = await platform.GetAsync("/Crew/Board");
        Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
        Assert.Contains("AccessDenied", refused.Location());
    }
}
