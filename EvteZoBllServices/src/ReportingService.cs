/*
 * Builds reports for one event from the database: an article-sales report with a payment-method
 * breakdown, a dashboard of order counts and per-station KPIs, and a CSV export of the article
 * report. Each query uses AsNoTracking and runs through the injected context, awaited one after
 * another. Sums and groupings happen in the database where possible, and name lookups and final
 * shaping happen in memory. The two report methods return null when the event id is unknown. ToCsv
 * only formats an EventReport that it is given.
 */
using System.Globalization;
using System.Text;
using EvteZo.Common.Enums;
using EvteZo.Common.Reporting;
using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Holds no state besides the context, so every call queries the database again.
/// </summary>
public class ReportingService
{
    /// <summary>
    /// Shared by every query below; the service does not create or dispose it.
    /// </summary>
    private readonly ApplicationDbContext _db;

    public ReportingService(ApplicationDbContext db)
    {
        _db = db;
    }

    // ---------- Artikel-Statistik (Verkäufe je Artikel) ----------
    public async Task<EventReport?> GetEventReportAsync(Guid eventId)
    {
        var ev = await _db.Events.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eventId);
        // A missing event yields null rather than an empty report, so callers must check for it.
        if (ev == null) return null;

        // Loads every category, not just this event's, to resolve CategoryId to a name after the
        // grouped query.
        var categories = await _db.Categories.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        // Nur Positionen von nicht-stornierten Orders, je Kategorie + Artikel
        // gruppiert (aggregiert in der DB statt alles in den Speicher zu holen).
        var grouped = await _db.OrderItems.AsNoTracking()
            .Where(oi => oi.Order.EventId == eventId && oi.Order.Status != OrderStatus.Cancelled)
            .GroupBy(oi => new { oi.CategoryId, oi.ArticleName })
            .Select(g => new
            {
                g.Key.CategoryId,
                g.Key.ArticleName,
                Quantity = g.Sum(x => x.Quantity),
                Revenue = g.Sum(x => (decimal)x.Quantity * x.UnitPrice)
            })
            .ToListAsync();

        // A category id missing from the dictionary shows as "—". Rows are sorted by category
        // name, then article name.
        var rows = grouped
            .Select(g => new ReportRow(
                categories.TryGetValue(g.CategoryId, out var catName) ? catName : "—",
                g.ArticleName,
                g.Quantity,
                g.Revenue))
            .OrderBy(r => r.Category)
            .ThenBy(r => r.Article)
            .ToList();

        // Counts every non-cancelled order, paid or not, so it can exceed the number of orders
        // behind the payment revenues.
        var orderCount = await _db.Orders.AsNoTracking()
            .CountAsync(o => o.EventId == eventId && o.Status != OrderStatus.Cancelled);

        // Zahlungsarten-Block: ob dem Event Zahlungsarten zugeordnet sind,
        // plus Umsatz je Zahlungsart.
        var hasPmAssignments = await _db.EventPaymentMethods.AsNoTracking()
            .AnyAsync(ep => ep.EventId == eventId);
        // Unlike the article rows, this only covers paid orders.
        var paymentRevenues = await GetPaymentRevenuesAsync(eventId);

        return new EventReport
        {
            EventName = ev.Name,
            EventDate = ev.EventDate,
            Rows = rows,
            OrderCount = orderCount,
            HasPaymentMethods = hasPmAssignments,
            PaymentRevenues = paymentRevenues
        };
    }

    // ---------- Tagesbilanz je Zahlungsart ----------
    //
    // Umsatz bezahlter, nicht stornierter Bons je Zahlungsart.
    // Bons ohne Zahlungsart landen unter 'Ohne Angabe'.
    private async Task<List<PaymentRevenue>> GetPaymentRevenuesAsync(Guid eventId)
    {
        // Groups on the nullable PaymentMethodId, so orders without a payment method form one
        // group with a null key.
        var grouped = await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == eventId && o.Status != OrderStatus.Cancelled && o.IsPaid)
            .GroupBy(o => o.PaymentMethodId)
            .Select(g => new { MethodId = g.Key, Revenue = g.Sum(o => o.TotalAmount) })
            .ToListAsync();

        // With no paid orders, this returns early and skips loading the method names.
        if (grouped.Count == 0)
            return new List<PaymentRevenue>();

        var methodNames = await _db.PaymentMethods.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        // A null key and an id with no matching payment method both get the label "Ohne Angabe".
        // The highest revenue comes first.
        return grouped
            .Select(g => new PaymentRevenue(
                g.MethodId.HasValue && methodNames.TryGetValue(g.MethodId.Value, out var n) ? n : "Ohne Angabe",
                g.Revenue))
            .OrderByDescending(p => p.Revenue)
            .ToList();
    }

    // ---------- Event-Dashboard KPIs ----------
    public async Task<EventDashboard?> GetDashboardAsync(Guid eventId)
    {
        // The dashboard returns null for an unknown event, like the report does.
        var ev = await _db.Events.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eventId);
        if (ev == null) return null;

        // Include loads each station's category links, which later decide which revenue and orders
        // belong to the station.
        var stations = await _db.Stations.AsNoTracking()
            .Include(s => s.Categories)
            .Where(s => s.EventId == eventId)
            .OrderBy(s => s.Name)
            .ToListAsync();

        var statusCounts = await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == eventId)
            .GroupBy(o => o.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync();

        // The cast to decimal? makes SumAsync return null instead of failing on an empty set; ??
        // turns that into 0.
        decimal revenue = await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == eventId && o.Status != OrderStatus.Cancelled)
            .SumAsync(o => (decimal?)o.TotalAmount) ?? 0;
        decimal paidRevenue = await _db.Orders.AsNoTracking()
            .Where(o => o.EventId == eventId && o.Status != OrderStatus.Cancelled && o.IsPaid)
            .SumAsync(o => (decimal?)o.TotalAmount) ?? 0;

        // Umsatz je Kategorie und Bezahlstatus; die Zuordnung zur Station
        // erfolgt ueber die Kategorien der Station.
        var revByCat = await _db.OrderItems.AsNoTracking()
            .Where(oi => oi.Order.EventId == eventId && oi.Order.Status != OrderStatus.Cancelled)
            .GroupBy(oi => new { oi.CategoryId, oi.Order.IsPaid })
            .Select(g => new
            {
                g.Key.CategoryId,
                g.Key.IsPaid,
                Amount = g.Sum(x => (decimal)x.Quantity * x.UnitPrice)
            })
            .ToListAsync();

        // Orders je Station ueber die Station->Kategorie-Zuordnung, ohne
        // ausgelieferte und stornierte Orders. Gruppiert nach (StationId, OrderId):
        // ein Bon, der Items fuer mehrere Kategorien der Station hat, zaehlt
        // trotzdem nur einmal.
        var stationIds = stations.Select(s => s.Id).ToList();

        // Pairs each item with every station linked to its category. An item whose category
        // belongs to two stations is counted at both stations.
        var bucketsRaw = await _db.OrderItems.AsNoTracking()
            .Join(_db.StationCategories.AsNoTracking(),
                  oi => oi.CategoryId,
                  sc => sc.CategoryId,
                  (oi, sc) => new { oi, sc })
            .Where(x => x.oi.Order.EventId == eventId
                     && x.oi.Order.Status != OrderStatus.Delivered
                     && x.oi.Order.Status != OrderStatus.Cancelled
                     && stationIds.Contains(x.sc.StationId))
            .GroupBy(x => new { x.sc.StationId, x.oi.OrderId }, x => x.oi)
            .Select(g => new
            {
                g.Key.StationId,
                NotReady = g.Count(x => x.Status != OrderItemStatus.Ready),
                InPreparation = g.Count(x => x.Status == OrderItemStatus.InPreparation)
            })
            .ToListAsync();
        // Sorts each order at a station into one bucket. For example, items Ready and
        // InPreparation give NotReady=1 and InPreparation=1, so InProgress. If all items are
        // Ready, the order counts as Ready. If some items are not ready and none is in
        // preparation, it counts as NewOpen.
        var bucketsByStation = bucketsRaw
            .GroupBy(x => x.StationId)
            .ToDictionary(
                g => g.Key,
                g => (
                    NewOpen: g.Count(x => x.NotReady > 0 && x.InPreparation == 0),
                    InProgress: g.Count(x => x.NotReady > 0 && x.InPreparation > 0),
                    Ready: g.Count(x => x.NotReady == 0)));

        var stationKpis = stations.Select(s =>
        {
            var catIds = s.Categories.Select(c => c.CategoryId).ToHashSet();
            // A station with no open orders has no entry, so buckets stays default and all three
            // counts are 0.
            bucketsByStation.TryGetValue(s.Id, out var buckets);
            // Paid and unpaid revenue are split by the order's IsPaid flag. A category shared by
            // several stations adds its revenue to each of them.
            var stationRevenue = revByCat
                .Where(x => x.IsPaid && catIds.Contains(x.CategoryId))
                .Sum(x => x.Amount);
            var stationOpenRevenue = revByCat
                .Where(x => !x.IsPaid && catIds.Contains(x.CategoryId))
                .Sum(x => x.Amount);
            return new StationKpi(
                s.Name,
                buckets.NewOpen,
                buckets.InProgress,
                buckets.Ready,
                stationRevenue,
                stationOpenRevenue);
        }).ToList();

        // OrdersOpen also includes Ready, so OrdersReady is a subset of OrdersOpen and not added
        // to it. OrdersTotal includes cancelled orders.
        return new EventDashboard
        {
            EventName = ev.Name,
            OrdersTotal = statusCounts.Sum(x => x.Count),
            OrdersOpen = statusCounts.Where(x => x.Status is OrderStatus.New or OrderStatus.InProgress or OrderStatus.Ready).Sum(x => x.Count),
            OrdersReady = statusCounts.Where(x => x.Status == OrderStatus.Ready).Sum(x => x.Count),
            OrdersDelivered = statusCounts.Where(x => x.Status == OrderStatus.Delivered).Sum(x => x.Count),
            OrdersCancelled = statusCounts.Where(x => x.Status == OrderStatus.Cancelled).Sum(x => x.Count),
            Revenue = revenue,
            PaidRevenue = paidRevenue,
            Stations = stationKpis
        };
    }

    /// <summary>CSV mit Semikolon als Trennzeichen (deutsches Excel).</summary>
    public string ToCsv(EventReport report)
    {
        // Writes a header, one line per row and a closing Total line, all separated by semicolons.
        var sb = new StringBuilder();
        sb.AppendLine("Kategorie;Artikel;Anzahl;Umsatz");
        // Amounts always use the invariant "0.00" format, so 12.5 becomes "12.50" with a dot,
        // whatever the machine's culture is.
        foreach (var r in report.Rows)
            sb.AppendLine($"{Escape(r.Category)};{Escape(r.Article)};{r.QuantitySold};{r.Revenue.ToString("0.00", CultureInfo.InvariantCulture)}");
        // The totals come from the report object and are not summed from the rows here.
        sb.AppendLine($"Total;;{report.TotalQuantity};{report.TotalRevenue.ToString("0.00", CultureInfo.InvariantCulture)}");
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a value only if it contains ';' or '"', and doubles the inner quotes. For example,
    /// a;b becomes "a;b", and 5" Pizza becomes "5"" Pizza".
    /// </summary>
    private static string Escape(string value) =>
        value.Contains(';') || value.Contains('"')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
