using EvteZo.Dal.Entities;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Orders of a single event (admin view), paginated, together with the event's
/// payment methods.
/// </summary>
public class EventOrdersViewModel
{
    public Event Event { get; set; } = null!;

    /// <summary>The orders on the current page.</summary>
    public IList<Order> Orders { get; set; } = null!;

    public int Page { get; set; }
    public int PageSize { get; set; }

    /// <summary>Number of orders in the event overall (all pages).</summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// An empty event still counts as one page, so the pager never shows zero pages. For example,
    /// 45 orders at a PageSize of 20 give 3 pages. PageSize must be positive whenever TotalCount
    /// is.
    /// </summary>
    public int TotalPages => TotalCount == 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);
    public bool HasPrevious => Page > 1;
    public bool HasNext => Page < TotalPages;

    public IList<PaymentMethod> PaymentMethods { get; set; } = [];
}
