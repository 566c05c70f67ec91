/*
 * Holds one page of an event's orders, the payment methods and the paging values.
 */
using EvteZo.Dal.Entities;

namespace EvteZo.Web.Areas.Admin.Models;

public class EventOrdersViewModel
{
    public Event Event { get; set; } = default!;
    public IList<Order> Orders { get; set; } = default!;
    public IList<PaymentMethod> PaymentMethods { get; set; } = new List<PaymentMethod>();

    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }

    /// <summary>
    /// Divides and rounds up, so 45 orders at 20 per page give 3 pages. Zero orders still count as
    /// one page, so HasNext is false on page 1.
    /// </summary>
    public int TotalPages => TotalCount == 0 ? 1 : (int)Math.Ceiling((double)TotalCount / PageSize);
    public bool HasPrevious => Page > 1;
    public bool HasNext => Page < TotalPages;
}
