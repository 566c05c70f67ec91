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
    public BoardService(ApplicationDbContext db, IOrderNotifier notifier, PaymentMethodService payments)
    {
        _db = db;
        _notifier = notifier;
        _payments = payments;
    }

    /// <summary>Alle Stationen, die einem gerade geöffneten Event angehören — der Mitarbeiter sucht
    /// sich daraus aus, wo er stationiert ist.</summary>
    public async Task<List<Station>> GetStationsForOpenEventsAsync() => await _db.Stations.AsNoTracking()
        .Include(s => s.Event)
        .Where(s => s.Event.Status == EventStatus.Live)
        .OrderBy(s => s.Event.Name).ThenBy(s => s.Name)
        .ToListAsync();

    public async Task<Station?> GetStationAsync(Guid stationId)
        => await _db.Stations.AsNoTracking().Include(s => s.Event).Include(s => s.Categories)
            .FirstOrDefaultAsync(s => s.Id == stationId);

    public async Task<bool> OrderInEventAsync(Guid orderId, Guid eventId)
        => await _db.Orders.AsNoTracking().IgnoreQueryFilters()
            .AnyAsync(o => o.Id == orderId && o.EventId == eventId);

    /// <summary>Stations-Mitarbeiter kennen das Event nicht; prüft über die Station, ob die
    /// Bestellung zu deren Event gehört.</summary>
    public async Task<bool> OrderInStationEventAsync(Guid orderId, Guid stationId)
    {
        // The cast to a nullable Guid lets a missing station show up as null instead of an empty
        // Guid.
        var eventId = await _db.Stations.AsNoTracking().Where(s => s.Id == stationId)
            .Select(s => (Guid?)s.EventId).FirstOrDefaultAsync();
        // An unknown station always yields false.
        return eventId is not null && await OrderInEventAsync(orderId, eventId.Value);
    }

    /// <summary>Board-Items einer Station: noch nicht übergebene Zeilen ihrer Kategorien, gruppiert per Bestellung;
    /// die Station verfolgt NUR ihre eigenen Zeilen. Sortiert nach Bestelleingang.</summary>
    public async Task<List<Order>> GetBoardOrdersAsync(Station station)
    {
        var categoryIds = station.Categories.Select(c => c.CategoryId).ToList();
        return await _db.Orders.AsNoTracking()
            .Include(o => o.Table).Include(o => o.Items.Where(i => categoryIds.Contains(i.CategoryId) && !i.IsDelivered))
            .Where(o => o.EventId == station.EventId && o.Status != OrderStatus.Delivered && o.Status != OrderStatus.Cancelled
                        && o.Items.Any(i => categoryIds.Contains(i.CategoryId) && !i.IsDelivered))
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();
    }

    /// <summary>Setzt die Bon-Zeilen einer Station in einer Bestellung auf <paramref name="target"/>
    /// (bei "in Arbeit" mit Mitarbeiter-Stempel) und leitet den Bestellstatus aus allen Zeilen ab.</summary>
    public async Task AdvanceAsync(Guid stationId, Guid orderId, OrderItemStatus target, string? memberName)
    {
        Order? saved = null;
        await ConcurrencyRetry.RunAsync(async () =>
        {
            // The retry may run this body more than once, so the result is cleared at the start of
            // each run; a later run that returns early must not notify about an order from an
            // earlier attempt.
            saved = null;
            var station = await GetStationAsync(stationId);
            if (station is null) return;
            // Categories are loaded without tracking; only the order and its items are tracked and
            // saved.
            var categoryIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order is null) return;
            foreach (var i in order.Items.Where(i => categoryIds.Contains(i.CategoryId)))
            {
                // Every row of the station's categories gets the target, whatever its current
                // status, including rows already delivered.
                i.Status = target;
                // For any other target the existing stamp is kept.
                if (target == OrderItemStatus.InProgress) i.PreparedBy = memberName;
            }
            RecomputeOrderStatus(order);
            await _db.SaveChangesAsync();
            saved = order;
        }, () => _db.ChangeTracker.Clear());
        // Notification happens only after the retry has finished, and only when a save succeeded;
        // a missing station or order sends nothing.
        await NotifyAsync(saved);
    }

    private async Task NotifyAsync(Order? order)
    {
        if (order is null) return;
        await _notifier.BoardChangedAsync(order.EventId);
        await _notifier.OrderStatusChangedAsync(order.Id, order.Status, order.IsPaid);
    }

    /// <summary>Nimmt den letzten Schritt der Station zurück: sind alle ihre Zeilen fertig, gehen sie
    /// zurück auf "in Arbeit"; ist eine Zeile in Arbeit, gehen alle zurück auf "offen" (ohne
    /// Mitarbeiter-Stempel). Ausgelieferte Bestellungen bleiben unberührt; RecomputeOrderStatus
    /// bestimmt den Status.</summary>
    public async Task RevertAsync(Guid stationId, Guid orderId)
    {
        Order? saved = null;
        await ConcurrencyRetry.RunAsync(async () =>
        {
            saved = null;
            var station = await GetStationAsync(stationId);
            if (station is null) return;
            var categoryIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
            // Delivered orders are left as they are. Cancelled orders are not excluded here, but
            // RecomputeOrderStatus keeps their status.
            if (order is null || order.Status == OrderStatus.Delivered) return;
            var rows = order.Items.Where(i => categoryIds.Contains(i.CategoryId)).ToList();
            if (rows.Count == 0) return;
            // Station step: Done only if every row is Done; otherwise InProgress if any row is
            // InProgress; otherwise Open. A mix of Open and Done rows counts as Open and cannot be
            // reverted. Example: rows Done and InProgress go back to Open.
            var current = rows.All(i => i.Status == OrderItemStatus.Done) ? OrderItemStatus.Done
                : (rows.Any(i => i.Status == OrderItemStatus.InProgress) ? OrderItemStatus.InProgress : OrderItemStatus.Open);
            OrderItemStatus? previous = current switch
            {
                OrderItemStatus.InProgress => OrderItemStatus.Open,
                OrderItemStatus.Done => OrderItemStatus.InProgress,
                _ => null
            };
            // Open has no earlier step, so nothing is saved and nothing is notified.
            if (previous is not { } target) return;
            foreach (var i in rows)
            {
                i.Status = target;
                // The staff stamp is cleared only when rows fall back to Open; a step back from
                // Done to InProgress keeps who prepared them.
                if (target == OrderItemStatus.Open) i.PreparedBy = null;
            }
            RecomputeOrderStatus(order);
            await _db.SaveChangesAsync();
            saved = order;
        }, () => _db.ChangeTracker.Clear());
        await NotifyAsync(saved);
    }

    /// <summary>Übergabe-Bildschirm: alle Bestellungen, deren Zeilen alle fertig sind ("vorbereitet"),
    /// egal von welcher Station. Sortiert nach Bestelleingang.</summary>
    public async Task<List<Order>> GetReadyOrdersAsync(Guid eventId) => await _db.Orders.AsNoTracking()
        .Include(o => o.Table).Include(o => o.Items)
        .Where(o => o.EventId == eventId && o.Status == OrderStatus.Ready)
        .OrderBy(o => o.CreatedAt)
        .ToListAsync();

    /// <summary>Ausliefern-Liste: je Bestellung und Station eine Einheit, sobald alle Zeilen dieser
    /// Station fertig und noch nicht übergeben sind. Hat die Bestellung auch Zeilen anderer
    /// Stationen, ist die Einheit als Teillieferung markiert. Sortiert nach Bestellnummer und Station.</summary>
    public async Task<List<DeliveryUnit>> GetDeliverablesAsync(Guid eventId)
    {
        var stations = await _db.Stations.AsNoTracking()
            .Include(s => s.Categories)
            .Where(s => s.EventId == eventId)
            .OrderBy(s => s.Name)
            .ToListAsync();
        var orders = await _db.Orders.AsNoTracking()
            .Include(o => o.Table).Include(o => o.Items).Include(o => o.PaymentMethod)
            .Where(o => o.EventId == eventId && o.Status != OrderStatus.Delivered && o.Status != OrderStatus.Cancelled
                        && o.Items.Any(i => i.Status == OrderItemStatus.Done && !i.IsDelivered))
            .OrderBy(o => o.CreatedAt)
            .ToListAsync();
        var result = new List<DeliveryUnit>();
        foreach (var o in orders)
        {
            foreach (var station in stations)
            {
                var catIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
                var rows = o.Items.Where(i => catIds.Contains(i.CategoryId)).ToList();
                // Stations with no rows in this order produce no unit.
                if (rows.Count == 0) continue;
                // A station only yields a unit once all its rows are Done and none of them is
                // delivered yet; after a station handover its rows no longer produce a unit.
                if (!rows.All(i => i.Status == OrderItemStatus.Done && !i.IsDelivered)) continue;
                var lines = rows.Select(i => new DeliveryLine(i.ArticleName, i.AdultsOnly, i.Quantity, i.LineTotal)).ToList();
                // Partial is true whenever the order has rows outside this station's categories,
                // even if those rows are already delivered.
                var partial = o.Items.Any(i => !catIds.Contains(i.CategoryId));
                result.Add(new DeliveryUnit(o.Id, o.OrderNumber, o.Table?.Label ?? string.Empty, o.CustomerName,
                    station.Id, station.Name, lines, rows.Sum(i => i.LineTotal), o.IsPaid,
                    o.PaymentMethod?.Name, o.TotalAmount, partial));
            }
        }
        // Sorting by order number here replaces the sorting by creation time and by station name
        // from the queries.
        return result.OrderBy(s => s.OrderNumber).ThenBy(s => s.StationName).ToList();
    }

    /// <summary>Alle nicht bezahlten, nicht stornierten Bestellungen, nach Tisch gruppiert (Tische
    /// alphabetisch, je Tisch nach Bestellnummer).</summary>
    public async Task<List<Order>> GetUnpaidOrdersAsync(Guid eventId)
    {
        var orders = await _db.Orders.AsNoTracking()
            .Include(o => o.Table).Include(o => o.Items)
            .Where(o => o.EventId == eventId && !o.IsPaid && o.Status != OrderStatus.Cancelled)
            .ToListAsync();
        // Orders without a table form one group with an empty label, which sorts before all named
        // tables.
        return orders.GroupBy(o => o.TableId).OrderBy(g => g.First().Table is { } t ? t.Label : string.Empty, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.OrderBy(o => o.OrderNumber)).ToList();
    }

    /// <summary>Alle Bestellungen eines Tisches, die noch nicht übergeben/storniert sind —
    /// Grundlage für die Tischkarte.</summary>
    public async Task<List<Order>> GetOpenTableOrdersAsync(Guid eventId, Guid tableId) => await _db.Orders.AsNoTracking()
        .Include(o => o.Table).Include(o => o.Items)
        .Where(o => o.EventId == eventId && o.TableId == tableId && o.Status != OrderStatus.Delivered && o.Status != OrderStatus.Cancelled)
        .OrderBy(o => o.CreatedAt)
        .ToListAsync();

    public async Task<List<Event>> GetOpenEventsAsync() => await _db.Events.AsNoTracking()
        .Where(e => e.Status == EventStatus.Live)
        .OrderBy(e => e.Name)
        .ToListAsync();

    public async Task<Event?> GetOpenEventAsync(Guid id)
        => await _db.Events.AsNoTracking().FirstOrDefaultAsync(e => e.Id == id && e.Status == EventStatus.Live);

    /// <summary>Gastgeber: ausliefern — alle Zeilen der Bestellung gelten als übergeben, der
    /// Bestellstatus wird Delivered.</summary>
    public async Task MarkDeliveredAsync(Guid orderId)
    {
        Order? saved = null;
        await ConcurrencyRetry.RunAsync(async () =>
        {
            saved = null;
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order is null) return;
            // Every item counts as handed over regardless of its preparation status, and the order
            // becomes Delivered even if it was cancelled.
            foreach (var i in order.Items)
            {
                i.IsDelivered = true;
            }
            order.Status = OrderStatus.Delivered;
            await _db.SaveChangesAsync();
            saved = order;
        }, () => _db.ChangeTracker.Clear());
        await NotifyAsync(saved);
    }

    /// <summary>Übergabe je Station: nur die fertigen Zeilen dieser Station gehen an den
    /// Gast; weitere noch nicht fertige Zeilen bleiben in der Liste. Sind danach alle Zeilen
    /// übergeben, wird die Bestellung Delivered.</summary>
    public async Task MarkStationDeliveredAsync(Guid orderId, Guid stationId)
    {
        Order? saved = null;
        await ConcurrencyRetry.RunAsync(async () =>
        {
            saved = null;
            var station = await _db.Stations.AsNoTracking().Include(s => s.Categories)
                .FirstOrDefaultAsync(s => s.Id == stationId);
            if (station is null) return;
            var catIds = station.Categories.Select(c => c.CategoryId).ToHashSet();
            var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId);
            if (order is null) return;
            var changed = false;
            foreach (var i in order.Items.Where(i => catIds.Contains(i.CategoryId)
                                                     && i.Status == OrderItemStatus.Done && !i.IsDelivered))
            {
                i.IsDelivered = true;
                changed = true;
            }
            // If no row was handed over, nothing is saved and no notification is sent.
            if (!changed) return;
            // The order status is otherwise left unchanged; only a complete handover sets
            // Delivered.
            if (order.Items.All(i => i.IsDelivered)) order.Status = OrderStatus.Delivered;
            await _db.SaveChangesAsync();
            saved = order;
        }, () => _db.ChangeTracker.Clear());
        await NotifyAsync(saved);
    }

    /// <summary>Gastgeber: bezahlt — Bestellung wird abgehakt, unabhängig vom Ausliefer-Status.
    /// Mit <paramref name="paymentMethodId"/> genau diese Zahlart, sonst die einzige am Stand
    /// wählbare.</summary>
    public async Task MarkPaidAsync(Guid orderId, Guid? paymentMethodId = null)
    {
        Order? saved = null;
        await ConcurrencyRetry.RunAsync(async () =>
        {
            saved = null;
            var order = await _db.Orders.FirstOrDefaultAsync(o => o.Id == orderId);
            // An order that is already paid is left unchanged, so its stored payment method is
            // never overwritten.
            if (order is null || order.IsPaid) return;
            order.IsPaid = true;
            order.PaymentMethodId = await ResolvePaymentMethodAsync(order.EventId, paymentMethodId);
            await _db.SaveChangesAsync();
            saved = order;
        }, () => _db.ChangeTracker.Clear());
        await NotifyAsync(saved);
    }

    /// <summary>Die gewählte Zahlart (am Stand wählbar) wird genommen; sonst bei genau einer
    /// der Stand-Zahlarten deren eine, sonst unbestimmt (null).</summary>
    private async Task<Guid?> ResolvePaymentMethodAsync(Guid eventId, Guid? picked)
    {
        var methods = await _payments.GetCheckoutMethodsAsync(eventId);
        // A picked method is used only if it is one of the checkout methods of this event.
        if (picked is { } id && methods.Any(p => p.Id == id)) return id;
        // Otherwise the method is set only when exactly one is available; with none or several it
        // stays null, and an unavailable pick falls back the same way.
        return methods.Count == 1 ? methods[0].Id : null;
    }

    public async Task<Guid?> ResolveStationTenantAsync(Guid stationId)
        => await _db.Stations.IgnoreQueryFilters().Where(s => s.Id == stationId).Select(s => s.TenantId).FirstOrDefaultAsync();

    public async Task<Guid?> ResolveEventTenantAsync(Guid eventId)
        => await _db.Events.IgnoreQueryFilters().Where(e => e.Id == eventId).Select(e => e.TenantId).FirstOrDefaultAsync();

    public async Task<Guid?> ResolveStationEventAsync(Guid stationId)
        => await _db.Stations.IgnoreQueryFilters().Where(s => s.Id == stationId).Select(s => (Guid?)s.EventId).FirstOrDefaultAsync();

    private static void RecomputeOrderStatus(Order order)
    {
        // Delivered and Cancelled are final here; recomputing never reopens them.
        if (order.Status is OrderStatus.Delivered or OrderStatus.Cancelled) return;
        // An order with no items satisfies All and becomes Ready. Example: rows Done, Done, Open
        // give InPreparation; all Open gives Received.
        if (order.Items.All(i => i.Status == OrderItemStatus.Done)) order.Status = OrderStatus.Ready;
        else if (order.Items.Any(i => i.Status != OrderItemStatus.Open)) order.Status = OrderStatus.InPreparation;
        else order.Status = OrderStatus.Received;
    }
}
