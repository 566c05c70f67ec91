/*
 * Pushes order changes to SignalR groups from OrderHub. Board changes reach the event's group and
 * each affected category's group. Status changes reach only the order's own group.
 */
using EvteZo.Bll;
using EvteZo.Common.Enums;
using EvteZo.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace EvteZo.Web.Infrastructure;

public class SignalROrderNotifier : IOrderNotifier
{
    private readonly IHubContext<OrderHub> _hub;

    public SignalROrderNotifier(IHubContext<OrderHub> hub)
    {
        _hub = hub;
    }

    public Task BoardChangedAsync(Guid eventId, IList<Guid> categoryIds)
    {
        var groups = new List<string> { OrderHub.EventGroup(eventId) };
        // Duplicate category ids would only repeat a group name, so each category is listed once.
        foreach (var categoryId in categoryIds.Distinct())
            groups.Add(OrderHub.CategoryGroup(categoryId));
        return _hub.Clients.Groups(groups).SendAsync("BoardChanged");
    }

    /// <summary>
    /// Status travels as the enum name and the id as a string, along with the paid flag.
    /// </summary>
    public Task OrderStatusChangedAsync(Guid orderId, OrderStatus status, bool isPaid) =>
        _hub.Clients.Group(OrderHub.OrderGroup(orderId)).SendAsync("OrderStatusChanged", orderId.ToString(), status.ToString(), isPaid);
}
