/*
 * Builds a feature-usage report by counting, for each statistics period, the events, orders and
 * sent receipt mails that meet fixed conditions. GetAsync creates labelled row buffers and then
 * calls the three adders once per period, in order. Each adder appends one UsageValue to each of
 * its rows by fixed index, so the order of the rows in NewRows must match the indices the adders
 * use. Event and order figures ignore query filters and select events whose date range overlaps
 * the period. Mail figures go by creation time instead.
 */
using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Counts, per statistics period, how often each optional system feature is put to use.
/// </summary>
public class FeatureUsageService
{
    private readonly ApplicationDbContext _db;

    public FeatureUsageService(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// All usage groups of every period, plus the figures of the current usage ratio.
    /// </summary>
    public async Task<FeatureUsageReport> GetAsync(IList<StatisticsPeriod> periods)
    {
        // The tuple order fixes row indices 0 to 4 in AddEventFiguresAsync; reordering here
        // without changing those indices puts figures under the wrong labels.
        var events = NewRows(
            ("Mehrtägige Anlässe", "Bis-Datum nach dem Von-Datum"),
            ("Keine Auslieferungskontrolle", "ohne reinen Bon-Betrieb"),
            ("Keine Stationskontrolle", "reiner Bon-Betrieb"),
            ("Mit mehreren Stationen", null),
            ("Mit Zahlungsmittel-Auswahl", "mindestens ein Zahlungsmittel für den Anlass gewählt"));

        var orders = NewRows(
            ("Von der Crew erfasst", "über «Neue Bestellung» der Auslieferung statt per QR-Code"),
            ("Über mehrere Stationen", "werden je Station ausgeliefert"),
            ("Mit Bemerkung", null),
            ("Storniert", "Anteil an allen Bestellungen"),
            ("Bezahlt mit erfasstem Zahlungsmittel", "Anteil an den bezahlten Bestellungen"));

        var mails = NewRows(("Quittungen per E-Mail versendet", "vom Gast oder aus der Bestellliste"));

        // Each row's Values line up with the periods by position; an empty list yields rows
        // without values.
        foreach (var period in periods)
        {
            await AddEventFiguresAsync(period, events);
            await AddOrderFiguresAsync(period, orders);
            await AddMailFiguresAsync(period, mails);
        }

        var groups = new List<UsageGroup>
        {
            new("Anlässe", ToRows(events)),
            new("Bestellungen", ToRows(orders)),
            new("E-Mail", ToRows(mails)),
        };

        return new FeatureUsageReport(periods, groups, await GetCurrentGroupsAsync());
    }

    private async Task AddEventFiguresAsync(StatisticsPeriod period, IList<RowBuilder> rows)
    {
        // count and clubs are the totals for every row, so each value pairs matching events with
        // all events and matching tenants with all tenants.
        var events = EventsIn(period);
        var count = await events.CountAsync();
        var clubs = await events.Select(e => e.TenantId).Distinct().CountAsync();

        async Task Add(int index, System.Linq.Expressions.Expression<Func<Dal.Entities.Event, bool>> predicate)
        {
            var matching = events.Where(predicate);
            rows[index].Values.Add(new UsageValue(
                await matching.CountAsync(), count,
                await matching.Select(e => e.TenantId).Distinct().CountAsync(), clubs));
        }

        await Add(0, e => e.EndDate > e.EventDate);
        // An event with both flags set is counted only in row 2, not here.
        await Add(1, e => e.SkipDeliveryTracking && !e.SkipStationTracking);
        await Add(2, e => e.SkipStationTracking);
        await Add(3, e => e.Stations.Count > 1);
        await Add(4, e => e.PaymentMethods.Any());
    }

    private async Task AddOrderFiguresAsync(StatisticsPeriod period, IList<RowBuilder> rows)
    {
        // Orders are selected by their event's dates, not by when they were placed; an event
        // running 1 to 3 March overlaps a period from 3 to 10 March, because EventDate ≤ To and
        // EndDate ≥ From.
        var orders = _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.Event.EventDate <= period.To && o.Event.EndDate >= period.From);
        var valid = orders.Where(o => o.Status != Common.Enums.OrderStatus.Cancelled);
        var paid = valid.Where(o => o.IsPaid);

        // The tenant total counts every tenant with an overlapping event, including tenants
        // without orders.
        var clubs = await _db.Events.IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.EventDate <= period.To && e.EndDate >= period.From)
            .Select(e => e.TenantId).Distinct().CountAsync();

        // The order total is the count of the basis passed in, so each row has its own total: all
        // orders for cancellations, paid non-cancelled orders for the payment method, and
        // non-cancelled orders otherwise.
        async Task Add(int index, IQueryable<Dal.Entities.Order> basis,
            System.Linq.Expressions.Expression<Func<Dal.Entities.Order, bool>> predicate)
        {
            var matching = basis.Where(predicate);
            rows[index].Values.Add(new UsageValue(
                await matching.CountAsync(), await basis.CountAsync(),
                await matching.Select(o => o.TenantId).Distinct().CountAsync(), clubs));
        }

        // Orders without a visitor session are the ones counted as entered by the crew.
        await Add(0, valid, o => o.VisitorSessionId == null);
        // This row needs joins across items and stations, so it is built separately rather than
        // from a predicate.
        rows[1].Values.Add(await SplitOrdersAsync(valid, clubs));
        // Null and empty notes are both excluded.
        await Add(2, valid, o => o.Note != null && o.Note != string.Empty);
        await Add(3, orders, o => o.Status == Common.Enums.OrderStatus.Cancelled);
        await Add(4, paid, o => o.PaymentMethodId != null);
    }

    /// <summary>
    /// Counts the orders whose positions span several stations.
    /// </summary>
    private async Task<UsageValue> SplitOrdersAsync(IQueryable<Dal.Entities.Order> orders, int clubBasis)
    {
        // Count orders without materializing them: the distinct stations of the order's own event
        // that its positions go to, through the categories each station prepares
        var orderStations = _db.OrderItems.IgnoreQueryFilters().AsNoTracking()
            .Join(_db.StationCategories.IgnoreQueryFilters(), i => i.CategoryId, sc => sc.CategoryId,
                (i, sc) => new { i.OrderId, i.Order.EventId, sc.StationId })
            .Join(_db.Stations.IgnoreQueryFilters(), x => new { Id = x.StationId, x.EventId }, s => new { s.Id, s.EventId },
                (x, s) => new { x.OrderId, x.StationId })
            .Distinct();

        // An order counts only when its positions go to more than one distinct station.
        var matching = orders.Where(o => orderStations.Count(s => s.OrderId == o.Id) > 1);

        // If an order's two items fall in categories that are both prepared by one station, it is
        // not counted; if they go to two stations of its event, it is counted.
        return new UsageValue(
            await matching.CountAsync(), await orders.CountAsync(),
            await matching.Select(o => o.TenantId).Distinct().CountAsync(), clubBasis);
    }

    private async Task AddMailFiguresAsync(StatisticsPeriod period, IList<RowBuilder> rows)
    {
        // Period dates are widened to whole days, so mails sent during the last day still fall
        // inside.
        var from = period.From.ToDateTime(TimeOnly.MinValue);
        var to = period.To.ToDateTime(TimeOnly.MaxValue);

        // Receipts are recognised only by the subject prefix; unlike events and orders, query
        // filters stay active here.
        var receipts = _db.MailLogs.AsNoTracking().Where(m =>
            m.Status == Common.Enums.MailStatus.Sent &&
            m.Subject.StartsWith("Quittung Bestellung #") &&
            m.CreatedAt >= from && m.CreatedAt <= to);

        // There is no base total, so both totals are null; mails without a tenant are left out of
        // the tenant count.
        rows[0].Values.Add(new UsageValue(
            await receipts.CountAsync(), null,
            await receipts.Where(m => m.TenantId != null).Select(m => m.TenantId).Distinct().CountAsync(), null));
    }

    /// <summary>
    /// The current figures of the report. This program holds no data for them (article scripts,
    /// tax options, crew accounts, role mail addresses), so there are none.
    /// </summary>
    private Task<IList<UsageGroup>> GetCurrentGroupsAsync() =>
        Task.FromResult<IList<UsageGroup>>(new List<UsageGroup>());

    private IQueryable<Dal.Entities.Event> EventsIn(StatisticsPeriod period) =>
        _db.Events.IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.EventDate <= period.To && e.EndDate >= period.From);

    /// <summary>
    /// Row buffer; one value per period is added while the report is being built
    /// </summary>
    private sealed class RowBuilder
    {
        public string Label { get; set; } = null!;
        public string? Hint { get; set; }
        public IList<UsageValue> Values { get; set; } = new List<UsageValue>();
    }

    /// <summary>
    /// Each tuple becomes a row with an empty Values list that the adders fill.
    /// </summary>
    private static IList<RowBuilder> NewRows(params (string Label, string? Hint)[] rows) =>
        rows.Select(r => new RowBuilder { Label = r.Label, Hint = r.Hint }).ToList();

    /// <summary>
    /// Each row's Values list is passed to UsageRow as it stands.
    /// </summary>
    private static IList<UsageRow> ToRows(IList<RowBuilder> rows) =>
        rows.Select(r => new UsageRow(r.Label, r.Hint, r.Values)).ToList();
}
