/*
 * Lets SignalR connections subscribe to realtime groups for an event, for a station's categories
 * or for a single order. Each Watch method parses the id, then accepts either a QR token checked
 * against the configured secret or an admin whose role and tenant claim fit the owner. Only after
 * that check does it add the connection to groups named by the static helpers. A failed parse or
 * check returns silently and joins nothing.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace EvteZo.Web.Hubs;

public class OrderHub : Hub
{
    private readonly OrderService _orders;
    private readonly BoardService _board;
    private readonly IOptions<QrOptions> _qrOptions;

    public OrderHub(OrderService orders, BoardService board, IOptions<QrOptions> qrOptions)
    {
        _orders = orders;
        _board = board;
        _qrOptions = qrOptions;
    }

    private string Secret => _qrOptions.Value.Secret;

    /// <summary>
    /// Senders must build group names with these same helpers, or their messages miss the clients
    /// that joined.
    /// </summary>
    public static string EventGroup(Guid eventId) => $"event-{eventId}";
    public static string OrderGroup(Guid orderId) => $"order-{orderId}";
    public static string CategoryGroup(Guid categoryId) => $"cat-{categoryId}";

    public async Task WatchEvent(string eventId, string? token = null)
    {
        if (!Guid.TryParse(eventId, out var ev)) return;
        if (!QrTokenHelper.ValidateScoped(token, "delivery", ev, Secret)
            && !AdminMayWatch(await _board.ResolveEventTenantAsync(ev))) return;
        await Groups.AddToGroupAsync(Context.ConnectionId, EventGroup(ev));
    }

    // Watch a station by its QR token: joins every category group routed
    // to it.
    public async Task WatchStation(string stationId, string? token = null)
    {
        if (!Guid.TryParse(stationId, out var st)) return;
        if (!QrTokenHelper.ValidateScoped(token, "station", st, Secret)
            && !AdminMayWatch(await _board.ResolveStationTenantAsync(st))) return;

        // A station may map to several categories, so the connection joins one group per category;
        // with none it joins nothing.
        foreach (var cat in await _board.ResolveStationCategoriesAsync(st))
            await Groups.AddToGroupAsync(Context.ConnectionId, CategoryGroup(cat));
    }

    public async Task WatchOrder(string orderId, string? token = null)
    {
        if (!Guid.TryParse(orderId, out var oid)) return;
        var info = await _orders.GetOrderAuthInfoAsync(oid);
        // An unknown order stops here, before any token check.
        if (info is null) return;
        // This token is unscoped and bound to both the order's event and its table.
        if (!QrTokenHelper.Validate(token, info.Value.EventId, info.Value.TableId, Secret)
            && !AdminMayWatch(info.Value.TenantId)) return;
        await Groups.AddToGroupAsync(Context.ConnectionId, OrderGroup(oid));
    }

    /// <summary>
    /// SuperAdmin passes even for a null owner; a TenantAdmin passes only when the owner is known
    /// and equals the parsed tid claim.
    /// </summary>
    private bool AdminMayWatch(Guid? ownerTenantId)
    {
        if (Context.User?.IsInRole("SuperAdmin") == true) return true;
        if (Context.User?.IsInRole("TenantAdmin") != true) return false;
        if (ownerTenantId is null) return false;
        return Guid.TryParse(Context.User.FindFirstValue("tid"), out var tenantId)
            && tenantId == ownerTenantId.Value;
    }
}
