using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public class BoardService
{
    private readonly ApplicationDbContext _db;
    private readonly IOrderNotifier _notifier;
    private readonly PaymentMethodService _payments;

    /// <summary>
    /// The number of recently delivered orders appended to the board when station tracking is on;
    /// RecentlyPrintedCount applies when it is off. PrintBacklogLimit caps the unprinted backlog
    /// per request.
    /// </summary>
    public const int RecentlyFinishedCount = 3;
    public const int RecentlyPrintedCount = 20;
    public const int PrintBacklogLimit = 100;

    public BoardService(ApplicationDbContext db, IOrderNotifier notifier, PaymentMethodService payments)
    {
        _db = db;
        _notifier = notifier;
        _payments = payments;
    }

    // Sichtbar solange die Veranstaltung läuft: eine Station, für die nur
    // eine gerade unveröffentlichte Veranstaltung eingerichtet war, ist vor
    // der Veröffentlichung schon vorhanden, soll aber nicht im Stations-
    // Dropdown erscheinen.
    public async Task<List<Station>> GetStationsForOpenEventsAsync() =>
        await _db.Stations.AsNoTracking()
            .Include(s => s.Event)
            .Where(s => s.Event.Status == EventStatus.Open)
            .OrderBy(s => s.Event.Name)
            .ThenBy(s => s.Name)
            .ToListAsync();

    /// <summary>
    /// Event and Categories are included because the callers read station.Event flags and
    /// station.Categories.
    /// </summary>
    public async Task<Station?> GetStationAsync(Guid stationId) =>
        await _db.Stations.AsNoTracking()
            .Include(s => s.Event)
            .Include(s => s.Categories)
            .FirstOrDefaultAsync(s => s.Id == stationId);

    // Pre-check without TenantId query filter.
    public async Task<bool> OrderInEventAsync(Guid orderId, Guid eventId) =>
        await _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(o => o.Id == orderId && o.EventId == eventId);

    // Query-filtered variant of OrderInEventAsync: true only if the order
    // belongs to the given event and passes the query filters.
    public async Task<bool> OrderInOwnEventAsync(Guid orderId, Guid eventId) =>
        await _db.Orders.AsNoTracking()
            .AnyAsync(o => o.Id == orderId && o.EventId == eventId);

    public async Task<bool> OrderInStationEventAsync(Guid orderId, Guid stationId)
    {
        // The cast to Guid? lets a missing station come back as null, which is caught by HasValue
        // below.
        var eventId = await _db.Stations.AsNoTracking()
            .Where(s => s.Id == stationId)
            .Select(s => (Guid?)s.EventId)
            .FirstOrDefaultAsync();
        // An unknown station gives false without running the order query. The order check itself
        // ignores query filters.
        return eventId.HasValue && await OrderInEventAsync(orderId, eventId.Value);
    }

    // Bestellungen mit noch offenen Positionen im Aufgabenbereich der Station.
    // Ohne Abgabeverfolgung kommen kurz zuvor abgegebene Bestellungen hinzu,
    // im Druckbetrieb zusätzlich der noch ungedruckte Rückstand.
    public async Task<List<Order>> GetBoardOrdersAsync(Station station, int? printedUpTo = null)
    {
        // A station without categories matches no items, so its board is empty.
        var categoryIds = station.Categories.Select(c => c.CategoryId).ToList();

        // The filtered Include loads only this station's undelivered items, so Items on the
        // returned orders is a partial collection. The entities are untracked, so nothing here
        // writes it back.
        var open = await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == station.EventId
                     && o.Status != OrderStatus.Delivered
                     && o.Status != OrderStatus.Cancelled
                     && o.Items.Any(i => categoryIds.Contains(i.CategoryId) && !i.IsDelivered))
            .Include(o => o.Items.Where(i => categoryIds.Contains(i.CategoryId) && !i.IsDelivered))
            .Include(o => o.Table)
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();

        // With delivery tracking the board shows only items not yet delivered.
        if (!station.Event.SkipDeliveryTracking)
        {
            return open;
        }

        // Ohne Stationsverfolgung die letzten RecentlyPrintedCount, sonst
        // die letzten RecentlyFinishedCount abgegebenen Bestellungen.
        var recent = await GetRecentlyFinishedAsync(
            station, categoryIds,
            station.Event.SkipStationTracking ? RecentlyPrintedCount : RecentlyFinishedCount);

        // Only print mode with a known print position adds the backlog and sorts by number.
        if (station.Event.SkipStationTracking && printedUpTo != null)
        {
            var after = printedUpTo.Value;
            var backlog = await GetUnprintedAsync(station, categoryIds, after, PrintBacklogLimit);
            var backlogIds = backlog.Select(o => o.Id).ToHashSet();
            open.RemoveAll(o => backlogIds.Contains(o.Id));

            // Bereits gedruckte, kürzlich abgegebene Bestellungen plus der
            // ungedruckte Rückstand, höchste Nummer zuerst.
            open.AddRange(recent.Where(o => o.OrderNumber <= after && !backlogIds.Contains(o.Id)));
            open.AddRange(backlog);
            // Highest order number first, which differs from the CreatedAt order used in the other
            // branches.
            return open.OrderByDescending(o => o.OrderNumber).ToList();
        }

        open.AddRange(recent);
        return open;
    }

    // Bestellungen mit Positionen dieser Station und einer Nummer nach
    // `after`, aufsteigend und auf `take` begrenzt.
    private async Task<List<Order>> GetUnprintedAsync(
        Station station,
        List<Guid> categoryIds,
        int after,
        int take) =>
        await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == station.EventId
                     && o.OrderNumber > after
                     && o.Status != OrderStatus.Cancelled
                     && o.Items.Any(i => categoryIds.Contains(i.CategoryId)))
            .Include(o => o.Items.Where(i => categoryIds.Contains(i.CategoryId)))
            .Include(o => o.Table)
            .OrderBy(o => o.OrderNumber)
            .Take(take)
            .ToListAsync();

    // Die zuletzt abgegebenen Bestellungen mit Positionen dieser Station,
    // zuletzt abgegebene zuerst.
    private async Task<List<Order>> GetRecentlyFinishedAsync(
        Station station,
        List<Guid> categoryIds,
        int take)
    {
        var items = _db.OrderItems.AsNoTracking()
            .Where(i => i.Order.EventId == station.EventId
                     && i.Order.Status != OrderStatus.Cancelled
                     && categoryIds.Contains(i.CategoryId)
                     && i.IsDelivered
                     && i.DeliveredAt != null);

        // An order's finish time is the latest DeliveredAt among this station's items. For
        // example, items delivered at 12:01 and 12:05 rank the order at 12:05.
        var recent = await items
            .GroupBy(i => i.OrderId)
            .Select(g => new
            {
                OrderId = g.Key,
                FinishedAt = g.Max(i => i.DeliveredAt)
            })
            .OrderByDescending(x => x.FinishedAt)
            .Take(take)
            .ToListAsync();

        var ids = recent.Select(r => r.OrderId).ToList();
        if (ids.Count == 0)
        {
            return new List<Order>();
        }

        var orders = await _db.Orders.AsNoTracking()
            .Where(o => ids.Contains(o.Id))
            .Include(o => o.Items.Where(i => categoryIds.Contains(i.CategoryId)))
            .Include(o => o.Table)
            .ToListAsync();

        // Contains translates to an IN query whose result order is not defined. Mapping over ids
        // restores newest-finished-first.
        return ids.Select(id => orders.First(o => o.Id == id)).ToList();
    }

    // Stellt die Positionen dieser Station auf `target`. Lesen, Ändern und
    // Speichern laufen gemeinsam in ConcurrencyRetry und werden bei einem
    // Konflikt wiederholt.
    public async Task AdvanceAsync(Guid stationId, Guid orderId, OrderItemStatus target, string memberName)
    {
        Order? saved = null;
        var touched = new List<Guid>();

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            // Reset on every attempt, so only an attempt that actually saved leads to a
            // notification.
            saved = null;

            var station = await GetStationAsync(stationId);
            if (station == null)
                return;
            // Ohne Stationsverfolgung gibt es keinen Auftragsablauf, der
            // direkte Aufruf ist also abzuweisen.
            if (station.Event.SkipStationTracking)
                return;

            var categoryIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            // Set before the early returns, but it is only used for notifying when an order was
            // saved.
            touched = categoryIds.ToList();

            var order = await _db.Orders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            // Delivered and cancelled orders are not advanced.
            if (order == null || order.Status is OrderStatus.Delivered or OrderStatus.Cancelled)
                return;

            // Ohne Abgabeverfolgung gilt eine fertige Position sofort als abgegeben.
            var deliveredHere = target == OrderItemStatus.Ready && station.Event.SkipDeliveryTracking;

            // Only this station's items change. Items of other stations keep their status.
            foreach (var item in order.Items.Where(i => categoryIds.Contains(i.CategoryId)))
            {
                item.Status = target;

                // Each move to InProgress overwrites PreparedBy with the current member, including
                // on a repeated advance.
                if (target == OrderItemStatus.InPreparation)
                    item.PreparedBy = memberName;

                if (deliveredHere)
                {
                    item.IsDelivered = true;
                    item.DeliveredAt = DateTime.UtcNow;
                }
            }

            RecomputeOrderStatus(order);

            // This must run after RecomputeOrderStatus, which skips Delivered orders. Setting Delivered
            // first would stop the order from ever getting its derived status.
            if (deliveredHere && order.Items.All(i => i.IsDelivered))
                order.Status = OrderStatus.Delivered;

            // Marking Status modified means the order row itself is written on every save, even
            // when only items changed.
            IncludeOrderInConcurrencyCheck(order);
            await _db.SaveChangesAsync();
            saved = order;
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        // Notifications go out once, outside the retry loop, and only after a successful save.
        await NotifyAsync(saved, touched);
    }

    // Stellt alle noch nicht abgegebenen, fertigen Positionen der
    // Veranstaltung auf abgegeben; mit includeUnprepared auch die noch nicht
    // fertigen. Vollständig abgegebene Bestellungen gelten als abgeholt.
    public async Task SettleOpenDeliveriesAsync(Guid eventId, bool includeUnprepared = false)
    {
        List<Order> changed = new();

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            // Reset on every attempt, so a failed attempt leaves no orders behind for notifying.
            changed = new List<Order>();

            var orders = await _db.Orders
                .Include(o => o.Items)
                .Where(o => o.EventId == eventId
                         && o.Status != OrderStatus.Cancelled
                         && o.Items.Any(i => !i.IsDelivered
                             && (includeUnprepared || i.Status == OrderItemStatus.Ready)))
                .ToListAsync();

            foreach (var order in orders)
            {
                foreach (var item in order.Items
                    .Where(i => !i.IsDelivered
                        && (includeUnprepared || i.Status == OrderItemStatus.Ready)))
                {
                    // With includeUnprepared, items still New or InPreparation jump straight to
                    // Ready as they are delivered.
                    item.Status = OrderItemStatus.Ready;
                    item.IsDelivered = true;
                    item.DeliveredAt = DateTime.UtcNow;
                }
                if (order.Status != OrderStatus.Delivered && order.Items.All(i => i.IsDelivered))
                    order.Status = OrderStatus.Delivered;
                IncludeOrderInConcurrencyCheck(order);
            }

            // With no matching orders the save is skipped and changed stays empty, so no
            // notification is sent.
            if (orders.Count == 0)
                return;

            await _db.SaveChangesAsync();
            changed = orders;
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        if (changed.Count == 0)
        {
            return;
        }

        // The notified categories come from all items of the changed orders, not only from the
        // items delivered here.
        var categoryIds = changed.SelectMany(o => o.Items).Select(i => i.CategoryId).Distinct().ToList();
        await _notifier.BoardChangedAsync(eventId, categoryIds);
        foreach (var order in changed)
        {
            await _notifier.OrderStatusChangedAsync(order.Id, order.Status, order.IsPaid);
        }
    }

    private async Task NotifyAsync(Order? order, IList<Guid> categoryIds)
    {
        if (order == null)
        {
            return;
        }
        await _notifier.BoardChangedAsync(order.EventId, categoryIds);
        await _notifier.OrderStatusChangedAsync(order.Id, order.Status, order.IsPaid);
    }

    // Nimmt für die Positionen dieser Station einen Schritt zurück. Lesen,
    // Ändern und Speichern laufen gemeinsam in ConcurrencyRetry.
    public async Task RevertAsync(Guid stationId, Guid orderId)
    {
        Order? saved = null;
        var touched = new List<Guid>();

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            saved = null;

            var station = await GetStationAsync(stationId);
            if (station == null)
                return;
            // Ohne Stationsverfolgung gibt es keinen Auftragsablauf, der
            // direkte Aufruf ist also abzuweisen.
            if (station.Event.SkipStationTracking)
                return;

            var categoryIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            touched = categoryIds.ToList();

            // Ohne Abgabeverfolgung wird die automatische Abgabe mit zurückgenommen.
            var undoDelivered = station.Event.SkipDeliveryTracking;

            var order = await _db.Orders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            // Cancelled ist ein Terminal-Status — keine Rücknahme.
            if (order == null || order.Status == OrderStatus.Cancelled)
                return;

            // A delivered order can only be reverted when the event has no delivery tracking, since
            // delivery was then set automatically by AdvanceAsync.
            if (order.Status == OrderStatus.Delivered && !undoDelivered)
                return;

            var items = order.Items.Where(i => categoryIds.Contains(i.CategoryId)).ToList();

            // Keine Positionen dieser Station: nichts zurückzunehmen.
            if (items.Count == 0)
                return;

            // Mit Abgabeverfolgung lassen sich abgegebene Positionen hier
            // nicht zurücknehmen.
            if (!undoDelivered && items.Any(i => i.IsDelivered))
                return;

            // Ein Schritt zurück: fertig → in Arbeit, in Arbeit → offen.
            OrderItemStatus? previous = items.All(i => i.Status == OrderItemStatus.Ready) ? OrderItemStatus.InPreparation
                : items.Any(i => i.Status == OrderItemStatus.InPreparation) ? OrderItemStatus.New
                : null;
            if (previous is not { } target) return; // kein Rückgang möglich

            foreach (var item in items)
            {
                item.Status = target;
                if (target == OrderItemStatus.New)
                    item.PreparedBy = null;

                if (undoDelivered)
                {
                    item.IsDelivered = false;
                    item.DeliveredAt = null;
                }
            }

            // Delivered is lowered to InProgress first because RecomputeOrderStatus leaves Delivered
            // untouched. The recompute below then replaces InProgress with the status derived from
            // the items.
            if (order.Status == OrderStatus.Delivered)
                order.Status = OrderStatus.InProgress;

            RecomputeOrderStatus(order);
            IncludeOrderInConcurrencyCheck(order);
            await _db.SaveChangesAsync();
            saved = order;
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        await NotifyAsync(saved, touched);
    }

    public async Task<List<Order>> GetReadyOrdersAsync(Guid eventId) =>
        await _db.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Where(o => o.EventId == eventId && o.Status == OrderStatus.Ready)
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();

    // Abholbereite Einheiten je Bestellung und Station: alle Positionen der
    // Station fertig, aber noch nicht abgegeben. Sortiert nach
    // Bestellnummer, dann Stationsname.
    public async Task<List<DeliveryUnit>> GetDeliverablesAsync(Guid eventId)
    {
        var stations = await _db.Stations.AsNoTracking()
            .Where(s => s.EventId == eventId)
            .Include(s => s.Categories)
            .OrderBy(s => s.Name)
            .ToListAsync();

        // This only preselects orders with at least one finished, undelivered item. Readiness per
        // station is decided in the loop.
        var orders = await _db.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Include(o => o.PaymentMethod)
            .Where(o => o.EventId == eventId
                     && o.Status != OrderStatus.Delivered
                     && o.Status != OrderStatus.Cancelled
                     && o.Items.Any(i => i.Status == OrderItemStatus.Ready && !i.IsDelivered))
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();

        var result = new List<DeliveryUnit>();
        foreach (var order in orders)
        {
            foreach (var station in stations)
            {
                var catIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
                var items = order.Items.Where(i => catIds.Contains(i.CategoryId)).ToList();
                if (items.Count == 0)
                {
                    continue;
                }

                // Erst abholbereit, wenn alle Positionen dieser Station fertig
                // und noch nicht abgegeben sind.
                if (!items.All(i => i.Status == OrderItemStatus.Ready && !i.IsDelivered))
                {
                    continue;
                }

                var lines = items.Select(i => new DeliveryLine(
                    i.ArticleName, i.AdultsOnly, i.Quantity, i.LineTotal)).ToList();
                // True whenever the order also has items outside this station's categories,
                // whatever their status.
                var hasOtherParts = order.Items.Any(i => !catIds.Contains(i.CategoryId));

                result.Add(new DeliveryUnit(
                    order.Id,
                    order.OrderNumber,
                    order.Table?.Label ?? string.Empty,
                    order.CustomerName,
                    station.Id,
                    station.Name,
                    lines,
                    items.Sum(i => i.LineTotal),
                    order.IsPaid,
                    order.PaymentMethod?.Name,
                    order.TotalAmount,
                    hasOtherParts));
            }
        }

        // Sorted by order number, then by station name, so the units of one order stay together.
        return result
            .OrderBy(u => u.OrderNumber)
            .ThenBy(u => u.StationName)
            .ToList();
    }

    public async Task<List<Order>> GetUnpaidOrdersAsync(Guid eventId) =>
        (await _db.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Where(o => o.EventId == eventId && !o.IsPaid && o.Status != OrderStatus.Cancelled)
            .ToListAsync())
            .GroupBy(o => o.TableId)
            .OrderBy(g => g.First().Table?.Label ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.OrderBy(o => o.OrderNumber))
            .ToList();

    public async Task<List<Order>> GetOpenTableOrdersAsync(Guid eventId, Guid tableId) =>
        await _db.Orders.AsNoTracking()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Where(o => o.EventId == eventId && o.TableId == tableId
                     && o.Status != OrderStatus.Delivered && o.Status != OrderStatus.Cancelled)
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();

    public async Task<List<Event>> GetOpenEventsAsync() =>
        await _db.Events.AsNoTracking()
            .Where(e => e.Status == EventStatus.Open)
            .OrderBy(e => e.Name)
            .ToListAsync();

    public async Task<Event?> GetOpenEventAsync(Guid id) =>
        await _db.Events.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == id && e.Status == EventStatus.Open);

    // Markiert alle Positionen der Bestellung als abgegeben und die
    // Bestellung als abgeholt. Lesen, Ändern und Speichern laufen gemeinsam
    // in ConcurrencyRetry.
    public async Task MarkDeliveredAsync(Guid orderId)
    {
        Order? saved = null;
        var touched = new List<Guid>();

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            saved = null;
            // Reset per attempt, and filled only after a successful save.
            touched = new List<Guid>();

            var order = await _db.Orders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order == null || order.Status == OrderStatus.Cancelled)
                return;

            // Every item is delivered regardless of its preparation status. Item Status itself is
            // left as it was, and items delivered before keep their time.
            foreach (var item in order.Items.Where(i => !i.IsDelivered))
            {
                item.IsDelivered = true;
                item.DeliveredAt = DateTime.UtcNow;
            }
            order.Status = OrderStatus.Delivered;

            await _db.SaveChangesAsync();
            saved = order;
            touched = order.Items.Select(i => i.CategoryId).Distinct().ToList();
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        await NotifyAsync(saved, touched);
    }

    // Abholung an einer Station: deren fertige, noch nicht abgegebene
    // Positionen gelten als abgegeben; bereits abgegebene bleiben
    // unangetastet. Sind alle Positionen abgegeben, ist die Bestellung
    // abgeholt. Lesen, Ändern und Speichern laufen gemeinsam in
    // ConcurrencyRetry.
    public async Task MarkStationDeliveredAsync(Guid orderId, Guid stationId)
    {
        Order? saved = null;
        var touched = new List<Guid>();

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            saved = null;

            // Loaded directly rather than through GetStationAsync. The event flags are therefore
            // not consulted here.
            var station = await _db.Stations.AsNoTracking()
                .Include(s => s.Categories)
                .FirstOrDefaultAsync(s => s.Id == stationId);
            if (station == null)
                return;

            var catIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            touched = catIds.ToList();

            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order == null || order.Status == OrderStatus.Cancelled)
                return;

            var dirty = false;
            foreach (var item in order.Items.Where(i =>
                catIds.Contains(i.CategoryId) && i.Status == OrderItemStatus.Ready && !i.IsDelivered))
            {
                item.IsDelivered = true;
                item.DeliveredAt = DateTime.UtcNow;
                dirty = true;
            }

            // If this station had no finished, undelivered items, nothing is saved and nothing is
            // notified.
            if (!dirty)
                return;

            if (order.Items.All(i => i.IsDelivered))
                order.Status = OrderStatus.Delivered;

            IncludeOrderInConcurrencyCheck(order);
            await _db.SaveChangesAsync();
            saved = order;
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        await NotifyAsync(saved, touched);
    }

    // Markiert die Bestellung als bezahlt und hält die Zahlmethode fest.
    // Lesen, Ändern und Speichern laufen gemeinsam in ConcurrencyRetry.
    public async Task MarkPaidAsync(Guid orderId, Guid? paymentMethodId = null)
    {
        Order? saved = null;

        await ConcurrencyRetry.RunAsync(invoke: async () =>
        {
            saved = null;

            var order = await _db.Orders.FirstOrDefaultAsync(o => o.Id == orderId);
            // An order that is already paid is a no-op: its payment method stays and no
            // notification goes out.
            if (order == null || order.IsPaid || order.Status == OrderStatus.Cancelled)
                return;

            order.IsPaid = true;
            // Resolved inside the retry, so each attempt reads the methods the event offers at
            // that moment.
            order.PaymentMethodId = await ResolvePaymentMethodAsync(order.EventId, paymentMethodId);
            await _db.SaveChangesAsync();
            saved = order;
        },
        onRetry: () => _db.ChangeTracker.Clear(),
        maxRetries: 10);

        // Payment changes no board column, so no categories are passed.
        await NotifyAsync(saved, Array.Empty<Guid>());
    }

    // Die gewählte Zahlmethode, sofern die Veranstaltung sie anbietet; sonst
    // die einzige angebotene, bei mehreren oder keiner null.
    private async Task<Guid?> ResolvePaymentMethodAsync(Guid eventId, Guid? picked)
    {
        var methods = await _payments.GetCheckoutMethodsAsync(eventId);
        if (picked is { } id && methods.Any(p => p.Id == id))
        {
            return id;
        }
        // A picked method the event does not offer is ignored. One offered method is used as is;
        // zero or several give null.
        return methods.Count == 1 ? methods[0].Id : null;
    }

    /// <summary>
    /// Query filters are ignored here, so this reads any station's categories.
    /// </summary>
    public async Task<List<Guid>> ResolveStationCategoriesAsync(Guid stationId) =>
        await _db.StationCategories.IgnoreQueryFilters().AsNoTracking()
            .Where(sc => sc.StationId == stationId)
            .Select(sc => sc.CategoryId)
            .ToListAsync();

    /// <summary>
    /// Query filters are ignored; null means the station does not exist.
    /// </summary>
    public async Task<Guid?> ResolveStationTenantAsync(Guid stationId) =>
        await _db.Stations.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.Id == stationId)
            .Select(s => (Guid?)s.TenantId)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Query filters are ignored; null means the event does not exist.
    /// </summary>
    public async Task<Guid?> ResolveEventTenantAsync(Guid eventId) =>
        await _db.Events.IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.Id == eventId)
            .Select(e => (Guid?)e.TenantId)
            .FirstOrDefaultAsync();

    // No TenantId filter.
    public async Task<Guid?> ResolveStationEventAsync(Guid stationId) =>
        await _db.Stations.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.Id == stationId)
            .Select(s => (Guid?)s.EventId)
            .FirstOrDefaultAsync();

    // Marks Status as modified so it is always part of the UPDATE
    // statement, even when its value did not change.
    private void IncludeOrderInConcurrencyCheck(Order order)
    {
        _db.Entry(order).Property(o => o.Status).IsModified = true;
    }

    // Derives the order's status from its items: all ready → Ready,
    // any started → InProgress, otherwise New. Delivered and Cancelled
    // orders are left unchanged.
    private static void RecomputeOrderStatus(Order order)
    {
        if (order.Status is OrderStatus.Delivered or OrderStatus.Cancelled)
            return;

        var items = order.Items.ToList();
        // All returns true for an empty collection, so an order without items counts as Ready.
        if (items.All(i => i.Status == OrderItemStatus.Ready))
            order.Status = OrderStatus.Ready;
        else if (items.Any(i => i.Status != OrderItemStatus.New))
            order.Status = OrderStatus.InProgress;
        else
            order.Status = OrderStatus.New;
    }
}
