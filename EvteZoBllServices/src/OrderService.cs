using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Guest ordering against an event's menu. Pricing is snapshotted at order time; stock is
/// decremented against the persisted available quantity and re-validated on every retry, so two
/// guests can never oversell one item.
/// </summary>
public class OrderService
{
    private readonly ApplicationDbContext _db;
    private readonly IOrderNotifier _notifier;

    public OrderService(ApplicationDbContext db, IOrderNotifier notifier)
    {
        _db = db;
        _notifier = notifier;
    }

    /// <summary>
    /// Resolves an event/table pair without tenant scoping — public menu entry point. Returns
    /// null when either does not exist or they do not belong together.
    /// </summary>
    public async Task<(Event Event, Table Table)?> ResolveContextAsync(Guid eventId, Guid tableId)
    {
        // The table is looked up only within the given event, so a table of another event yields
        // null.
        var ev = await _db.Events.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId);
        var table = await _db.Tables.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tableId && t.EventId == eventId);
        return ev == null || table == null ? null : (ev, table);
    }

    /// <summary>The currently available pool of an event, sorted by category.</summary>
    public Task<List<EventArticle>> GetMenuAsync(Guid eventId) =>
        _db.EventArticles.IgnoreQueryFilters().AsNoTracking()
            .Include(ea => ea.Article).ThenInclude(a => a.Category)
            .Where(ea => ea.EventId == eventId && ea.IsAvailable)
            .OrderBy(ea => ea.Article.Category.SortOrder).ThenBy(ea => ea.Article.Category.Name)
            .ThenBy(ea => ea.SortOrder).ThenBy(ea => ea.Article.Name)
            .ToListAsync();

    /// <summary>Placed order with its items, table and event — used for the guest's order-status page.</summary>
    public Task<Order?> GetOrderAsync(Guid orderId) =>
        _db.Orders.IgnoreQueryFilters()
            .Include(o => o.Items).Include(o => o.Table).Include(o => o.Event)
            .FirstOrDefaultAsync(o => o.Id == orderId);

    /// <summary>
    /// Resolves the tenant, event and table of an order without tenant scoping — the public
    /// order-status page has no authenticated user yet must read its own order.
    /// </summary>
    public async Task<(Guid TenantId, Guid EventId, Guid TableId)?> GetOrderAuthInfoAsync(Guid orderId)
    {
        var o = await _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.Id == orderId)
            .Select(o => new { o.TenantId, o.EventId, o.TableId })
            .FirstOrDefaultAsync();
        return o == null ? null : (o.TenantId, o.EventId, o.TableId);
    }

    /// <summary>
    /// Resolves a venue label ("12", "N-7", "Bar") to a table of the event. An exact match wins;
    /// otherwise a bare number matches the digit part of a label, but only when unique.
    /// </summary>
    public async Task<Table?> ResolveTableByLabelAsync(Guid eventId, string? label)
    {
        var needle = (label ?? string.Empty).Trim();
        if (needle.Length == 0)
            return null;

        // Unlike the lookups above, this query keeps the query filters.
        var tables = await _db.Tables.AsNoTracking()
            .Where(t => t.EventId == eventId).ToListAsync();

        // Both sides are compared trimmed and case-insensitively, so "bar" finds " Bar ".
        var exact = tables.FirstOrDefault(t => string.Equals(t.Label.Trim(), needle, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
            return exact;

        if (int.TryParse(needle, out var number))
        {
            // The digits of a label are joined before parsing: "N-7" gives 7 and "A1-2" gives 12.
            // A needle of "007" parses to 7 and matches "N-7". A needle of "-7" parses to -7 and
            // never matches.
            var byDigits = tables.Where(t =>
            {
                var digits = new string(t.Label.Where(char.IsDigit).ToArray());
                // A digit run too long for int fails TryParse and matches nothing.
                return digits.Length > 0 && int.TryParse(digits, out var d) && d == number;
            }).ToList();

            // Two labels with the same digits, such as "N-7" and "S-7", make "7" ambiguous and
            // yield null.
            if (byDigits.Count == 1)
                return byDigits[0];
        }

        return null;
    }

    /// <summary>Orders placed from one visitor session of an event. Newest first.</summary>
    public Task<List<Order>> GetSessionOrdersAsync(Guid eventId, Guid visitorSessionId) =>
        _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.EventId == eventId && o.VisitorSessionId == visitorSessionId)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();

    /// <summary>One page of an event's orders for the admin order view, newest first.</summary>
    public async Task<(List<Order> Orders, int TotalCount)> GetEventOrdersAsync(Guid eventId, int page, int pageSize)
    {
        var query = _db.Orders.AsNoTracking()
            .Where(o => o.EventId == eventId);

        // Counted before paging, so TotalCount covers every order of the event.
        var totalCount = await query.CountAsync();
        var orders = await query
            .Include(o => o.Items).Include(o => o.Table).Include(o => o.PaymentMethod)
            .OrderByDescending(o => o.CreatedAt)
            .Skip((page - 1) * pageSize).Take(pageSize)
            .ToListAsync();
        return (orders, totalCount);
    }

    /// <summary>
    /// Admin/waiter-initiated cancel. Accepts an order at any status so long as it isn't already
    /// cancelled — staff can void a bill at the table, even after the kitchen has started or the
    /// guest has paid. Stock is released on every item of the order regardless of its station
    /// status.
    /// </summary>
    public async Task<ServiceResult> AdminCancelOrderAsync(Guid orderId) =>
        await CancelWithRetryAsync(orderId, ignoreTenantFilter: false, refuse: o =>
            o.Status == OrderStatus.Cancelled ? "Bestellung ist bereits storniert." : null);

    /// <summary>
    /// True while the guest can still take their order back: the order is new, unpaid and no
    /// station has started on any line.
    /// </summary>
    public static bool CanCancel(Order order) =>
        order.Status == OrderStatus.New && !order.IsPaid &&
        order.Items.All(i => i.Status == OrderItemStatus.New);

    /// <summary>
    /// True when delivery is tracked, the order is neither delivered nor cancelled and at least
    /// one of its items is already delivered.
    /// </summary>
    public static bool IsPartiallyDelivered(Order order, bool deliveryTracked = true) =>
        deliveryTracked
        && order.Status != OrderStatus.Delivered && order.Status != OrderStatus.Cancelled
        && order.Items.Any(i => i.IsDelivered);

    /// <summary>
    /// Guest-initiated cancellation. Refuses a paid order and any order for which CanCancel
    /// reports false. The stock restore is retried on contention so concurrent cancellations
    /// cannot double-release against the pool.
    /// </summary>
    public async Task<ServiceResult> CancelOrderAsync(Guid orderId) =>
        await CancelWithRetryAsync(orderId, ignoreTenantFilter: true, refuse: o =>
            o.IsPaid
                ? "Diese Bestellung ist bereits bezahlt und kann nicht mehr storniert werden."
                : !CanCancel(o)
                    ? "Diese Bestellung wird bereits zubereitet und kann nicht mehr storniert werden."
                    : null);

    /// <summary>
    /// Shared cancel path. The refuse callback returns a message to block the cancel, or null to
    /// let it proceed.
    /// </summary>
    private async Task<ServiceResult> CancelWithRetryAsync(
        Guid orderId, bool ignoreTenantFilter, Func<Order, string?> refuse)
    {
        // This value stands only if no attempt assigns one; each attempt overwrites it.
        var result = ServiceResult.Fail("Bestellung nicht gefunden.");
        Order? cancelled = null;
        try
        {
            // The second delegate clears the change tracker, so tracked state from a failed
            // attempt is not reused. The order and pools are read again and the refusal rule is
            // checked again.
            await ConcurrencyRetry.RunAsync(async () =>
            {
                // Reset on every attempt, so only an attempt that reached SaveChanges leaves an
                // order to notify about.
                cancelled = null;
                var orders = ignoreTenantFilter
                    ? _db.Orders.IgnoreQueryFilters()
                    : _db.Orders;
                var order = await orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
                if (order == null)
                {
                    result = ServiceResult.Fail("Bestellung nicht gefunden.");
                    return;
                }

                var refusal = refuse(order);
                if (refusal != null)
                {
                    result = ServiceResult.Fail(refusal);
                    return;
                }

                var eaIds = order.Items.Select(i => i.EventArticleId).ToList();
                var eas = await (ignoreTenantFilter
                        ? _db.EventArticles.IgnoreQueryFilters()
                        : _db.EventArticles)
                    .Where(ea => eaIds.Contains(ea.Id)).ToListAsync();

                foreach (var item in order.Items)
                {
                    // An item whose event article is not loaded is skipped, so its quantity is
                    // returned to no pool.
                    var ea = eas.FirstOrDefault(e => e.Id == item.EventArticleId);
                    if (ea != null)
                        ea.AvailableQuantity += item.Quantity;
                }

                // The stock release and the status change are saved in the same SaveChanges call.
                order.Status = OrderStatus.Cancelled;
                await _db.SaveChangesAsync();
                cancelled = order;
                result = ServiceResult.Success();
            },
            () => _db.ChangeTracker.Clear(), 10);
        }
        catch (Exception ex) when (ConcurrencyRetry.IsRetryable(ex))
        {
            return ServiceResult.Fail("Die Stornierung konnte wegen hoher Auslastung nicht abgeschlossen werden. Bitte versuchen Sie es erneut.");
        }

        // Notifications go out once, after the retry loop has settled, so a failed or repeated
        // attempt never reaches the kitchen board.
        if (cancelled != null)
        {
            var cancelCategoryIds = cancelled.Items.Select(i => i.CategoryId).Distinct().ToList();
            await _notifier.BoardChangedAsync(cancelled.EventId, cancelCategoryIds);
            await _notifier.OrderStatusChangedAsync(cancelled.Id, cancelled.Status, cancelled.IsPaid);
        }
        return result;
    }

    /// <summary>
    /// Places a new order. Validates quantities against live availability and decrements
    /// the EventArticle pools; prices are read from the data and persisted onto the order items
    /// as a snapshot.
    /// </summary>
    public async Task<ServiceResult<Order>> PlaceOrderAsync(
        Guid eventId, Guid tableId, IReadOnlyDictionary<Guid, int> quantities, string? note,
        string? customerName, Guid? visitorSessionId)
    {
        // Zero and negative quantities are dropped. If nothing remains, the order is refused
        // before touching the database.
        var requested = quantities.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (requested.Count == 0)
            return ServiceResult<Order>.Fail("Bitte mindestens einen Artikel wählen.");

        // Retry the whole transaction (including stock re-validation) when the database resolves a
        // collision with deadlock/lock/serialization errors. Re-checking availability on retry is
        // what keeps the result oversell-safe.
        const int maxAttempts = 30;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var result = await TryPlaceOrderAsync(eventId, tableId, requested, note, customerName, visitorSessionId);
                // Tell the kitchen board to refresh only for categories this order touched.
                if (result.Succeeded)
                {
                    var categoryIds = result.Value!.Items.Select(i => i.CategoryId).Distinct().ToList();
                    await _notifier.BoardChangedAsync(eventId, categoryIds);
                }
                return result;
            }
            catch (Exception ex) when (ConcurrencyRetry.IsRetryable(ex))
            {
                // Drop tracked entities so the next attempt reloads the event and the pools
                // instead of reusing quantities decremented by the failed one.
                _db.ChangeTracker.Clear();
                if (attempt >= maxAttempts)
                    return ServiceResult<Order>.Fail("Die Bestellung konnte wegen hoher Auslastung nicht abgeschlossen werden. Bitte versuchen Sie es erneut.");
                // A random pause of 5–39 ms (the upper bound is exclusive) keeps colliding
                // requests from retrying in lockstep.
                await Task.Delay(Random.Shared.Next(5, 40));
            }
        }
    }

    /// <summary>
    /// Claims the event's next order number as one atomic counter bump read back in the same
    /// round trip. Must only run inside the order-placement transaction: if the transaction rolls
    /// back, the counter rolls back with it and no number is lost. Only called on a relational
    /// database; other providers number orders in-process instead.
    /// </summary>
    private async Task<int> NextOrderNumberAsync(Guid eventId) =>
        (await (_db.Database.IsNpgsql()
                ? _db.Database.SqlQuery<int>(
                    $"UPDATE \"Events\" SET \"LastOrderNumber\" = \"LastOrderNumber\" + 1 WHERE \"Id\" = {eventId} RETURNING \"LastOrderNumber\" AS \"Value\"")
                : _db.Database.SqlQuery<int>(
                $"UPDATE Events SET LastOrderNumber = LastOrderNumber + 1 OUTPUT INSERTED.LastOrderNumber AS Value WHERE Id = {eventId}"))
            .ToListAsync())[0];

    private async Task<ServiceResult<Order>> TryPlaceOrderAsync(
        Guid eventId, Guid tableId, Dictionary<Guid, int> requested, string? note, string? customerName, Guid? visitorSessionId)
    {
        // Tracked rather than AsNoTracking, because the non-relational path increments
        // LastOrderNumber on this instance and saves it.
        var ev = await _db.Events.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == eventId);
        if (ev == null)
            return ServiceResult<Order>.Fail("Anlass nicht gefunden.");
        if (ev.Status != EventStatus.Open)
            return ServiceResult<Order>.Fail("Für diesen Anlass werden derzeit keine Bestellungen angenommen.");

        // Non-relational providers number the order in-process on the tracked event.
        if (!_db.Database.IsRelational())
        {
            var order = await BuildOrderAsync(ev, tableId, requested, note, customerName, visitorSessionId);
            if (!order.Succeeded)
                return order;
            // Example: LastOrderNumber 41 becomes 42, and the order gets 42.
            ev.LastOrderNumber++;
            order.Value!.OrderNumber = ev.LastOrderNumber;
            _db.Orders.Add(order.Value);
            await _db.SaveChangesAsync();
            return order;
        }

        // On a relational database the counter and order insert share a transaction: a validation failure or
        // a contention retry inside it rolls the counter back with it, so no number is leaked.
        using var tx = await _db.Database.BeginTransactionAsync();
        // The number is claimed before the order is built. When BuildOrderAsync fails, the method
        // returns without committing, and disposing the transaction rolls the counter bump back,
        // so the sequence stays gap-free.
        var number = await NextOrderNumberAsync(eventId);
        var built = await BuildOrderAsync(ev, tableId, requested, note, customerName, visitorSessionId);
        if (!built.Succeeded)
            return built;
        built.Value!.OrderNumber = number;
        _db.Orders.Add(built.Value);
        await _db.SaveChangesAsync();
        // Commits only after the order and the pool decrements are saved, so the number, the stock
        // and the order appear together or not at all.
        await tx.CommitAsync();
        return built;
    }

    // Validates live availability, decrements the pools and assembles the order (unsaved). The
    // caller chooses how the order number is reserved (counter bump vs in-process increment) and
    // owns any surrounding transaction.
    private async Task<ServiceResult<Order>> BuildOrderAsync(
        Event ev, Guid tableId, Dictionary<Guid, int> requested, string? note, string? customerName,
        Guid? visitorSessionId)
    {
        var eventId = ev.Id;
        // Ids that do not belong to this event are not loaded and are dropped silently. If none
        // remain, the empty-items check below fails the order.
        var eas = await _db.EventArticles.IgnoreQueryFilters()
            .Include(ea => ea.Article)
            .Where(ea => ea.EventId == eventId && requested.Keys.Contains(ea.Id))
            .ToListAsync();

        var items = new List<OrderItem>();
        decimal total = 0;
        foreach (var ea in eas)
        {
            // Every loaded id came from requested.Keys, so this lookup always finds a quantity.
            var qty = requested[ea.Id];
            if (!ea.IsAvailable)
                return ServiceResult<Order>.Fail($"'{ea.Article.Name}' ist nicht mehr verfügbar.");
            // Checked against the quantity read in this attempt, and a retry reads it again.
            // Example: with 2 left, a request for 3 fails with "nur noch 2".
            if (qty > ea.AvailableQuantity)
                return ServiceResult<Order>.Fail($"Von '{ea.Article.Name}' sind nur noch {ea.AvailableQuantity} verfügbar.");

            // Decrements the tracked pool. The change is persisted only by the caller's
            // SaveChanges, together with the new order.
            ea.AvailableQuantity -= qty;
            // Example: 3 × 4.50 adds 13.50 to the total. The unit price is also copied onto the
            // item.
            total += qty * ea.Price;
            items.Add(new OrderItem
            {
                TenantId = ea.TenantId,
                EventArticleId = ea.Id,
                CategoryId = ea.Article.CategoryId,
                ArticleName = ea.Article.Name,
                AdultsOnly = ea.Article.AdultsOnly,
                Quantity = qty,
                UnitPrice = ea.Price,
                // Events without station tracking: the item is born Ready and delivered.
                Status = ev.SkipStationTracking ? OrderItemStatus.Ready : OrderItemStatus.New,
                IsDelivered = ev.SkipStationTracking,
                DeliveredAt = ev.SkipStationTracking ? DateTime.UtcNow : null
            });
        }

        if (items.Count == 0)
            return ServiceResult<Order>.Fail("Die gewählten Artikel sind nicht verfügbar.");

        return ServiceResult<Order>.Success(new Order
        {
            TenantId = ev.TenantId,
            EventId = eventId,
            TableId = tableId,
            Status = ev.SkipStationTracking ? OrderStatus.Delivered : OrderStatus.New,
            TotalAmount = total,
            Note = Clip(note, 500),
            CustomerName = Clip(customerName, 100),
            VisitorSessionId = visitorSessionId,
            Items = items
        });
    }

    private static string? Clip(string? value, int maxLength)
    {
        // Blank or whitespace-only input is stored as null, not as an empty string.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var trimmed = value.Trim();
        // The cut may end in whitespace, which is trimmed again, so the result can be shorter than
        // maxLength: "ab cd" clipped to 3 gives "ab".
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength].TrimEnd();
    }
}
