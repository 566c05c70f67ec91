using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace EvteZo.Web.Hubs;

/// <summary>Realtime updates. Clients join event or order groups.</summary>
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

    /// <summary>Authorized per event: the platform admin, the event's club admin, or a signed token scoped to that event.</summary>
    public async Task WatchEvent(string eventId, string? token = null)
    {
        if (!Guid.TryParse(eventId, out var id))
            return;
        // The platform admin may watch any event and a club admin the events of the own club;
        // everyone else needs a token scoped to "delivery" for this exact event id. A malformed id
        // or failed check returns silently, so the connection just never receives group messages.
        if (QrTokenHelper.ValidateScoped(token, "delivery", id, Secret) || IsAdmin(await _board.ResolveEventTenantAsync(id)))
            await Groups.AddToGroupAsync(Context.ConnectionId, EventGroup(id));
    }

    /// <summary>For the kitchen display, which only knows its own station id. Requires the station
    /// token, then joins the group of the event the station belongs to.</summary>
    public async Task WatchStation(string stationId, string? token = null)
    {
        if (!Guid.TryParse(stationId, out var id))
            return;
        // The station token is scoped to the station id, not the event, so the event must be
        // looked up afterwards. If the station resolves to no event, nothing is joined.
        if (!QrTokenHelper.ValidateScoped(token, "station", id, Secret) && !IsAdmin(await _board.ResolveStationTenantAsync(id)))
            return;

        if (await _board.ResolveStationEventAsync(id) is { } eventId)
            await Groups.AddToGroupAsync(Context.ConnectionId, EventGroup(eventId));
    }

    /// <summary>Authorized per order: the platform admin, the order's club admin, or a token for the order's event and session.</summary>
    public async Task WatchOrder(string orderId, string? token = null)
    {
        if (!Guid.TryParse(orderId, out var oid))
            return;
        // An unknown order ends here before any token check, so an order-scoped watch only ever
        // joins a group for an order that exists.
        if (await _orders.GetOrderAuthInfoAsync(oid) is not (var orderTenant, var orderEvent, var orderSession))
            return;
        // Unlike the event and station checks, this uses an unscoped token bound to both the
        // order's event and its session.
        if (IsAdmin(orderTenant) || QrTokenHelper.Validate(token, orderEvent, orderSession, Secret))
            await Groups.AddToGroupAsync(Context.ConnectionId, OrderGroup(oid));
    }

    /// <summary>
    /// Group names are built only here; senders must use these helpers so the names match what
    /// clients joined.
    /// </summary>
    public static string EventGroup(Guid eventId) => $"event-{eventId}";
    public static string OrderGroup(Guid orderId) => $"order-{orderId}";

    private bool IsAdmin(Guid? tenantId)
        => ((Context.User?.IsInRole("TenantAdmin") ?? false)
                && Guid.TryParse(Context.User.FindFirstValue("tid"), out var own) && own == tenantId)
           || (Context.User?.IsInRole("SuperAdmin") ?? false);
}
