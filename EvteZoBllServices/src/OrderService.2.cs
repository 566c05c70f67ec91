using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace EvteZo.Bll.Services;

/// <summary>
/// Ordering logic for guests. Centralizes the tricky part:
/// decrementing <see cref="EventArticle.AvailableQuantity"/> and
/// generating a per-event, gap-free order number in a way that works even under
/// concurrent submissions.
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

    /// <summary>Resolves the event + table the guest scanned, or null if invalid.</summary>
    public async Task<(Event Event, Table Table)?> ResolveContextAsync(Guid eventId, Guid tableId)
    {
        var ev = await _db.Events.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId);
        var table = await _db.Tables.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tableId && t.EventId == eventId);

        // A table belonging to another event is treated like an unknown table, since the lookup
        // filters on both ids.
        return ev is null || table is null ? null : (ev, table);
    }

    /// <summary>
    /// The event menu: which event articles are live and how many are left.
    /// </summary>
    public Task<List<EventArticle>> GetMenuAsync(Guid eventId) =>
        _db.EventArticles
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Include(ea => ea.Article)
                .ThenInclude(a => a.Category)
            .Where(ea => ea.EventId == eventId && ea.IsAvailable)
            .OrderBy(ea => ea.Article.Category.SortOrder)
            .ThenBy(ea => ea.Article.Category.Name)
            .ThenBy(ea => ea.SortOrder)
            .ThenBy(ea => ea.Article.Name)
            .ToListAsync();

    /// <summary>Loads an order with its items and the table it belongs to.</summary>
    public Task<Order?> GetOrderAsync(Guid orderId) =>
        _db.Orders
            .IgnoreQueryFilters()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .FirstOrDefaultAsync(o => o.Id == orderId);

    /// <summary>Event and table an order belongs to, or null if it doesn't exist.</summary>
    public async Task<(Guid EventId, Guid TableId)?> GetOrderAuthInfoAsync(Guid orderId)
    {
        var row = await _db.Orders
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(o => o.Id == orderId)
            .Select(o => new { o.EventId, o.TableId })
            .FirstOrDefaultAsync();

        return row is null ? null : (row.EventId, row.TableId);
    }

    /// <summary>
    /// Resolves a table by its label (case-insensitive). If no exact match is
    /// found, falls back to matching by the first number in the label so a
    /// staff member typing "5" still finds a table called "Tisch 5".
    /// </summary>
    public async Task<Table?> ResolveTableByLabelAsync(Guid eventId, string label)
    {
        var needle = (label ?? string.Empty).Trim();
        if (needle.Length == 0)
        {
            return null;
        }

        var tables = await _db.Tables.AsNoTracking()
            .Where(t => t.EventId == eventId)
            .ToListAsync();

        var exact = tables.FirstOrDefault(t =>
            string.Equals(t.Label.Trim(), needle, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        // The numeric fallback only applies when the whole input is a number; "5" matches "Tisch
        // 5", but "Tisch 5" with no exact match does not.
        if (int.TryParse(needle, out var number))
        {
            var numeric = tables
                .Where(t =>
                {
                    // All digits of the label are concatenated, so "Tisch 1 Reihe 2" compares as
                    // 12.
                    var digits = new string(t.Label.Where(char.IsDigit).ToArray());
                    return digits.Length > 0 && int.TryParse(digits, out var n) && n == number;
                })
                .ToList();
            // Ambiguous matches return null rather than guessing, e.g. "5" with both "Tisch 5" and
            // "Bar 5".
            if (numeric.Count == 1)
            {
                return numeric[0];
            }
        }

        return null;
    }

    /// <summary>
    /// All orders placed in a given browser session at a given event, newest
    /// first. This is the data source for the guest-facing order list — orders
    /// placed elsewhere carry a different session id and don't appear here.
    /// </summary>
    public Task<List<Order>> GetSessionOrdersAsync(Guid eventId, Guid visitorSessionId) =>
        _db.Orders.AsNoTracking()
            .IgnoreQueryFilters()
            .Where(o => o.EventId == eventId && o.VisitorSessionId == visitorSessionId)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync();

    /// <summary>One page of the event's full order list (all tables, all sessions), newest first.</summary>
    public async Task<(List<Order> Orders, int Total)> GetEventOrdersAsync(Guid eventId, int page, int pageSize)
    {
        var query = _db.Orders
            .AsNoTracking()
            .Where(o => o.EventId == eventId);

        // Total is counted before paging so callers can compute the page count; page is 1-based,
        // and page 0 would give a negative Skip.
        var total = await query.CountAsync();

        var orders = await query
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Include(o => o.PaymentMethod)
            .OrderByDescending(o => o.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return (orders, total);
    }

    /// <summary>
    /// Admin cancellation: cancels any non-cancelled order, regardless of
    /// kitchen progress, and returns every item's stock to the pool.
    /// </summary>
    public async Task<ServiceResult> AdminCancelOrderAsync(Guid orderId)
    {
        var order = await _db.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order is null)
        {
            return ServiceResult.Fail("Bestellung nicht gefunden.");
        }
        // Rejecting an already cancelled order prevents its stock from being returned to the pool
        // a second time.
        if (order.Status == OrderStatus.Cancelled)
        {
            return ServiceResult.Fail("Bestellung ist bereits storniert.");
        }

        // Unlike guest cancellation, there is no status or payment check, so stock is returned
        // even for items already prepared or delivered.
        var eaIds = order.Items.Select(i => i.EventArticleId).ToList();
        var eventArticles = await _db.EventArticles
            .Where(ea => eaIds.Contains(ea.Id))
            .ToListAsync();

        foreach (var item in order.Items)
        {
            var ea = eventArticles.FirstOrDefault(e => e.Id == item.EventArticleId);
            if (ea is not null)
            {
                ea.AvailableQuantity += item.Quantity;
            }
        }

        order.Status = OrderStatus.Cancelled;
        await _db.SaveChangesAsync();
        await _notifier.BoardChangedAsync(order.EventId);
        await _notifier.OrderStatusChangedAsync(order.Id, order.Status, order.IsPaid);

        return ServiceResult.Success();
    }

    /// <summary>
    /// Whether the guest can self-cancel an order: still pending (no item in
    /// it started yet) and not yet paid.
    /// </summary>
    public static bool CanCancel(Order order) =>
        order.Status == OrderStatus.Pending &&
        !order.IsPaid &&
        order.Items.All(i => i.Status == OrderItemStatus.Pending);

    /// <summary>
    /// True when some of the order's items have been delivered while the
    /// order is neither completed nor cancelled.
    /// </summary>
    public static bool IsPartiallyDelivered(Order order) =>
        order.Status != OrderStatus.Completed &&
        order.Status != OrderStatus.Cancelled &&
        order.Items.Any(i => i.IsDelivered);

    /// <summary>
    /// Guest self-cancellation. Blocked once the order has started being
    /// prepared or has been marked paid. Returns the reserved stock to the
    /// pool so it's bookable again immediately.
    /// </summary>
    public async Task<ServiceResult> CancelOrderAsync(Guid orderId)
    {
        var order = await _db.Orders
            .IgnoreQueryFilters()
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order is null)
        {
            return ServiceResult.Fail("Bestellung nicht gefunden.");
        }
        // Checked separately from CanCancel so a paid order gets the specific "already paid"
        // message rather than the "being prepared" one.
        if (order.IsPaid)
        {
            return ServiceResult.Fail("Diese Bestellung ist bereits bezahlt und kann nicht mehr storniert werden.");
        }
        if (!CanCancel(order))
        {
            return ServiceResult.Fail("Diese Bestellung wird bereits zubereitet und kann nicht mehr storniert werden.");
        }

        // Stock rows are loaded in one query and matched in memory; an item whose event article no
        // longer exists gets no stock back but the order is still cancelled.
        var eaIds = order.Items.Select(i => i.EventArticleId).ToList();
        var eventArticles = await _db.EventArticles
            .IgnoreQueryFilters()
            .Where(ea => eaIds.Contains(ea.Id))
            .ToListAsync();

        // Return the stock the order was holding for each item.
        foreach (var item in order.Items)
        {
            var ea = eventArticles.FirstOrDefault(e => e.Id == item.EventArticleId);
            if (ea is not null)
            {
                ea.AvailableQuantity += item.Quantity;
            }
        }

        order.Status = OrderStatus.Cancelled;
        // Stock return and status change are saved together, so stock is never returned without
        // the order being marked cancelled.
        await _db.SaveChangesAsync();
        await _notifier.BoardChangedAsync(order.EventId);
        await _notifier.OrderStatusChangedAsync(order.Id, order.Status, order.IsPaid);

        return ServiceResult.Success();
    }

    /// <summary>
    /// Creates an order from guest quantities keyed by <see cref="EventArticle"/> id.
    /// Deducts stock and assigns the next event-scoped order number atomically.
    /// </summary>
    public async Task<ServiceResult<Order>> PlaceOrderAsync(
        Guid eventId,
        Guid tableId,
        IReadOnlyDictionary<Guid, int> quantities,
        string? note,
        string? customerName,
        Guid? visitorSessionId)
    {
        // Zero and negative quantities are dropped, so a cart of only zeros fails with the "choose
        // an article" message instead of producing an empty order.
        var requested = quantities
            .Where(kv => kv.Value > 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        if (requested.Count == 0)
        {
            return ServiceResult<Order>.Fail("Bitte mindestens einen Artikel wählen.");
        }

        // Concurrent checkouts can race on stock deduction and the event-scoped
        // order-number counter; clear the change tracker between attempts so a
        // fresh read is made from the database instead of the stale cache.
        const int ConcurrencyAttempts = 30;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var result = await TryPlaceOrderAsync(eventId, tableId, requested, note, customerName, visitorSessionId);
                if (result.Succeeded)
                {
                    // The board is only notified on success; a failed validation changed nothing
                    // worth broadcasting.
                    await _notifier.BoardChangedAsync(eventId);
                }
                return result;
            }
            catch (Exception ex) when (ConcurrencyRetry.IsRetryable(ex))
            {
                // Clearing the tracker drops the stale event and stock entities, so the next
                // attempt re-reads current quantities and the counter instead of retrying with
                // values that already lost the race.
                _db.ChangeTracker.Clear();
                // After 30 retryable failures the guest gets a load message instead of an
                // exception; non-retryable exceptions are not caught here and propagate.
                if (attempt >= ConcurrencyAttempts)
                {
                    return ServiceResult<Order>.Fail(
                        "Die Bestellung konnte wegen hoher Auslastung nicht abgeschlossen werden. Bitte versuchen Sie es erneut.");
                }
                // A random 5 to 40 ms pause spreads out competing retries so they don't collide
                // again in lockstep.
                await Task.Delay(Random.Shared.Next(5, 40));
            }
        }
    }

    /// <summary>Reserves the next event-scoped order number on SQL Server.</summary>
    private async Task<int> NextOrderNumberAsync(Guid eventId) =>
        (await _db.Database
            .SqlQuery<int>(
                $"UPDATE Events SET LastOrderNumber = LastOrderNumber + 1 OUTPUT INSERTED.LastOrderNumber AS Value WHERE Id = {eventId}")
            .ToListAsync())
        [0];

    private async Task<ServiceResult<Order>> TryPlaceOrderAsync(
        Guid eventId,
        Guid tableId,
        Dictionary<Guid, int> requested,
        string? note,
        string? customerName,
        Guid? visitorSessionId)
    {
        var ev = await _db.Events.IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == eventId);
        if (ev is null)
        {
            return ServiceResult<Order>.Fail("Anlass nicht gefunden.");
        }
        if (ev.Status != EventStatus.Live)
        {
            return ServiceResult<Order>.Fail("Für diesen Anlass werden derzeit keine Bestellungen angenommen.");
        }

        var eventArticles = await _db.EventArticles
            .IgnoreQueryFilters()
            .Include(ea => ea.Article)
            .Where(ea => ea.EventId == eventId && requested.Keys.Contains(ea.Id))
            .ToListAsync();

        var items = new List<OrderItem>();
        var totalAmount = 0m;

        // Requested ids that match no article of this event are silently skipped; only when none
        // match does the empty-items check below fail the order.
        foreach (var eventArticle in eventArticles)
        {
            var qty = requested[eventArticle.Id];
            if (!eventArticle.IsAvailable)
            {
                return ServiceResult<Order>.Fail($"'{eventArticle.Article.Name}' ist nicht mehr verfügbar.");
            }
            // Stock is checked against the value read in this attempt; a concurrent deduction
            // between read and save surfaces as a retryable error and the whole attempt is redone.
            if (qty > eventArticle.AvailableQuantity)
            {
                return ServiceResult<Order>.Fail(
                    $"Von '{eventArticle.Article.Name}' sind nur noch {eventArticle.AvailableQuantity} verfügbar.");
            }

            // Reserve stock for the ordered quantity.
            eventArticle.AvailableQuantity -= qty;

            // Price is taken from the event article at order time and copied into the item, e.g. 3
            // × 4.50 adds 13.50 to the total, so later price changes don't alter placed orders.
            totalAmount += qty * eventArticle.Price;
            items.Add(new OrderItem
            {
                TenantId = eventArticle.TenantId,
                EventArticleId = eventArticle.Id,
                CategoryId = eventArticle.Article.CategoryId,
                ArticleName = eventArticle.Article.Name,
                AdultsOnly = eventArticle.Article.AdultsOnly,
                Quantity = qty,
                UnitPrice = eventArticle.Price,
                Status = OrderItemStatus.Pending,
            });
        }

        // Reached when every requested id was unknown for this event.
        if (items.Count == 0)
        {
            return ServiceResult<Order>.Fail("Die gewählten Artikel sind nicht verfügbar.");
        }

        var order = new Order
        {
            TenantId = ev.TenantId,
            EventId = eventId,
            TableId = tableId,
            Status = OrderStatus.Pending,
            TotalAmount = totalAmount,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            CustomerName = string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim(),
            VisitorSessionId = visitorSessionId,
            Items = items,
        };

        // Non-relational providers cannot run the raw SQL counter, so the number is bumped on the
        // tracked event entity instead and saved with the order.
        if (!_db.Database.IsRelational())
        {
            ev.LastOrderNumber += 1;
            order.OrderNumber = ev.LastOrderNumber;
            _db.Orders.Add(order);
            await _db.SaveChangesAsync();
            return ServiceResult<Order>.Success(order);
        }

        // The order number is taken inside the same transaction as the stock deduction and the
        // insert, so a failed save rolls back the counter increment and numbers stay gap-free.
        // Outside a transaction a failed insert would leave a consumed number behind.
        using var tx = await _db.Database.BeginTransactionAsync();
        // The UPDATE ... OUTPUT increments and reads in one statement, so two concurrent checkouts
        // can never receive the same number; the row lock it takes is held until commit.
        order.OrderNumber = await NextOrderNumberAsync(eventId);
        _db.Orders.Add(order);
        await _db.SaveChangesAsync();
        await tx.CommitAsync();

        return ServiceResult<Order>.Success(order);
    }
}
