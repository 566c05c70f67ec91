using System.Net;
using System.Net.Sockets;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;

namespace EvteZo.Tests;

/// <summary>A club made through the program's services, with an open event ready for guests.</summary>
public record Club(
    Guid TenantId, string Name, string AdminEmail, string AdminPassword,
    Guid EventId, Guid TableId, string TableLabel,
    Guid DrinksId, Guid FoodId, Guid BarStationId, Guid GrillStationId,
    Guid BeerId, Guid SausageId, Guid CashId, Guid TwintId);

public static class Seed
{
    public const string Password = "Verein#2026";

    /// <summary>
    /// Club with admin, categories Getränke/Essen, articles Bier (adults only, 4.50, 10 in stock)
    /// and Wurst (6.00, 5 in stock) on the menu of an open event, table "Tisch 1", stations Bar
    /// (Getränke) and Grill (Essen), payment methods Bar and TWINT chosen for the event.
    /// </summary>
    public static async Task<Club> ClubAsync(this TestApp app, string? name = null,
        bool skipDeliveryTracking = false, bool skipStationTracking = false)
    {
        name ??= "Verein " + Guid.NewGuid().ToString("N")[..8];
        var slug = "v-" + Guid.NewGuid().ToString("N")[..12];
        var email = $"admin-{slug}@test.local";
        var tenant = await app.InTenant(null, s => s.GetRequiredService<TenantService>()
            .CreateTenantWithAdminAsync(name, slug, $"info-{slug}@test.local", email, Password, "Admin " + name));
        Assert.True(tenant.Succeeded, string.Join(" ", tenant.Errors));
        var tenantId = tenant.Value!.Id;

        return await app.InTenant(tenantId, async s =>
        {
            var catalog = s.GetRequiredService<CatalogService>();
            var events = s.GetRequiredService<EventService>();
            var payments = s.GetRequiredService<PaymentMethodService>();
            var db = s.GetRequiredService<ApplicationDbContext>();

            var drinks = await catalog.CreateCategoryAsync("Getränke", true);
            var food = await catalog.CreateCategoryAsync("Essen", true);
            var beer = await catalog.CreateArticleAsync(drinks.Id, "Bier", "Lager 5 dl", true, true, null, null);
            var sausage = await catalog.CreateArticleAsync(food.Id, "Wurst", null, true, false, null, null);

            var ev = (await events.CreateEventAsync("Sommerfest", DateOnly.FromDateTime(DateTime.Today), null, "CHF",
                skipDeliveryTracking, skipStationTracking)).Value!;
            await events.SetStatusAsync(ev.Id, EventStatus.Open);
            await events.AddEventArticleAsync(ev.Id, beer.Id, 4.50m, 10);
            await events.AddEventArticleAsync(ev.Id, sausage.Id, 6.00m, 5);
            await events.AddTableAsync(ev.Id, "Tisch 1");
            var bar = await events.CreateStationAsync(ev.Id, "Bar", [drinks.Id]);
            var grill = await events.CreateStationAsync(ev.Id, "Grill", [food.Id]);
            var cash = await payments.CreateAsync("Bar", true);
            var twint = await payments.CreateAsync("TWINT", true);
            await payments.SetEventMethodsAsync(ev.Id, [cash.Id, twint.Id]);

            var menu = await db.EventArticles.Where(ea => ea.EventId == ev.Id).ToListAsync();
            var table = await db.Tables.SingleAsync(t => t.EventId == ev.Id);
            return new Club(tenantId, name, email, Password, ev.Id, table.Id, table.Label,
                drinks.Id, food.Id, bar.Id, grill.Id,
                menu.Single(m => m.ArticleId == beer.Id).Id, menu.Single(m => m.ArticleId == sausage.Id).Id,
                cash.Id, twint.Id);
        });
    }

    /// <summary>The guest link of the club's table, as printed on its QR code (relative).</summary>
    public static Task<string> TableUrl(this TestApp app, Club club) =>
        app.InTenant(null, s => Task.FromResult(s.GetRequiredService<QrCodeService>().BuildOrderUrl("", club.EventId, club.TableId)));

    /// <summary>Places a guest order through OrderService, as the menu page does.</summary>
    public static async Task<Guid> OrderAsync(this TestApp app, Club club, params (Guid EventArticleId, int Quantity)[] lines)
    {
        var result = await app.InTenant(null, s => s.GetRequiredService<OrderService>().PlaceOrderAsync(
            club.EventId, club.TableId, lines.ToDictionary(l => l.EventArticleId, l => l.Quantity),
            null, "Gast", Guid.NewGuid()));
        Assert.True(result.Succeeded, string.Join(" ", result.Errors));
        return result.Value!.Id;
    }

    /// <summary>The mails received so far, once there are <paramref name="count"/>: the stand-in files a mail just after answering the sender.</summary>
    public static async Task<SmtpMessage[]> Mails(this SimpleSmtpServer server, int count = 1)
    {
        for (var i = 0; i < 100 && server.ReceivedEmailCount < count; i++)
            await Task.Delay(100);
        return server.ReceivedEmail;
    }

    /// <summary>Starts a mail server stand-in and makes it the system SMTP of the program.</summary>
    public static async Task<SimpleSmtpServer> SystemSmtpAsync(this TestApp app)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = SimpleSmtpServer.Start(port);
        await app.InTenant(null, s => s.GetRequiredService<SystemSmtpService>()
            .UpdateAsync("127.0.0.1", port, null, null, "noreply@test.local", "Bestell-Bar", false));
        return server;
    }

    /// <summary>Lets the club send through the system SMTP, as its admin does under Einstellungen → E-Mail Server.</summary>
    public static Task UseSystemSmtpAsync(this TestApp app, Club club) =>
        app.InTenant(club.TenantId, s => s.GetRequiredService<TenantService>()
            .UpdateSmtpAsync(club.TenantId, true, null, 0, null, null, null, null, false));
}
