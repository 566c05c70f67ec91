using EvteZo.Common.Enums;

namespace EvteZo.Bll;

/// <summary>Tells the live pages (boards, delivery, dashboard, guest status) that orders changed.</summary>
public interface IOrderNotifier
{
    /// <summary>Orders of the event changed in the given categories.</summary>
    Task BoardChangedAsync(Guid eventId, IList<Guid> categoryIds);

    Task OrderStatusChangedAsync(Guid orderId, OrderStatus status, bool isPaid);
}
