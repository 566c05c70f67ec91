/*
 * Computes platform-wide statistics for one period across all tenants, ignoring the query filters
 * on events and orders. GetAsync builds one event query for events that overlap the period,
 * meaning they start on or before its end and end on or after its start. From that query it counts
 * events and distinct tenants. It then counts tenants created within the period and derives
 * customer visits and per-currency revenue from orders whose event meets the same overlap test.
 * BuildPeriods supplies three standard periods: all time, the current calendar year and the last
 * RecentDays days.
 */
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public record PlatformStatistics(
    StatisticsPeriod Period,
    int TenantsRegistered,
    int TenantsWithEvents,
    int Events,
    decimal? AverageEventsPerTenant,
    decimal? AverageCustomersPerEvent,
    IList<CurrencyRevenue> Revenue);

/// <summary>
/// Platform-wide statistics: tenants, events, average load and revenue by
/// currency (currencies are never converted — each currency is reported on its own).
/// </summary>
public class PlatformStatisticsService
{
    private readonly ApplicationDbContext _db;

    public const int RecentDays = 30;

    public PlatformStatisticsService(ApplicationDbContext db)
    {
        _db = db;
    }

    public IList<StatisticsPeriod> BuildPeriods(DateOnly today)
    {
        // The last period counts both ends, so AddDays(-(30 - 1)) starts 29 days back and, with
        // today, covers exactly 30 days.
        return
        [
            new StatisticsPeriod("Gesamt", DateOnly.MinValue, DateOnly.MaxValue),
            new StatisticsPeriod($"Jahr {today.Year}", new DateOnly(today.Year, 1, 1), new DateOnly(today.Year, 12, 31)),
            new StatisticsPeriod($"Letzte {RecentDays} Tage", today.AddDays(-(RecentDays - 1)), today)
        ];
    }

    public async Task<PlatformStatistics> GetAsync(StatisticsPeriod period)
    {
        // Deliberately ignoring tenant scoping: this is the platform-wide view across all tenants.
        var events = _db.Events.IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.EventDate <= period.To && e.EndDate >= period.From);

        // events is an unexecuted query, so each count here and the currency grouping in
        // GetRevenueAsync run as separate database queries with the same filter.
        var eventCount = await events.CountAsync();
        var tenantsWithEvents = await events.Select(e => e.TenantId).Distinct().CountAsync();

        // Widening to the first and last instant of each day keeps tenants created at any time on
        // the final day; with DateOnly.MaxValue the upper bound becomes the latest representable
        // time.
        var registeredFrom = period.From.ToDateTime(TimeOnly.MinValue);
        var registeredTo = period.To.ToDateTime(TimeOnly.MaxValue);
        var tenantCount = await _db.Tenants.AsNoTracking()
            .CountAsync(t => t.CreatedAt >= registeredFrom && t.CreatedAt <= registeredTo);

        var customerVisits = await CountCustomerVisitsAsync(period);
        var revenue = await GetRevenueAsync(period, events);

        return new PlatformStatistics(period,
            TenantsRegistered: tenantCount,
            TenantsWithEvents: tenantsWithEvents,
            Events: eventCount,
            AverageEventsPerTenant: Average(eventCount, tenantsWithEvents),
            AverageCustomersPerEvent: Average(customerVisits, eventCount),
            Revenue: revenue);
    }

    /// <summary>
    /// Customer visits: distinct (event, customer name) pairs over non-cancelled orders — the same customer
    /// placing several orders at one event counts once. Orders without a customer name are
    /// deliberately ignored.
    /// </summary>
    private async Task<int> CountCustomerVisitsAsync(StatisticsPeriod period)
    {
        return await _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.Status != OrderStatus.Cancelled
                && o.CustomerName != null && o.CustomerName != ""
                && o.Event.EventDate <= period.To && o.Event.EndDate >= period.From)
            .Select(o => new { o.EventId, o.CustomerName })
            .Distinct()
            .CountAsync();
    }

    /// <summary>
    /// Revenue per currency. Orders are only counted while not cancelled.
    /// </summary>
    private async Task<IList<CurrencyRevenue>> GetRevenueAsync(StatisticsPeriod period, IQueryable<Event> events)
    {
        var orderTotals = await _db.Orders.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.Status != OrderStatus.Cancelled
                && o.Event.EventDate <= period.To && o.Event.EndDate >= period.From)
            .GroupBy(o => o.Event.Currency)
            .Select(g => new { Currency = g.Key, Total = g.Sum(o => o.TotalAmount) })
            .ToListAsync();

        // The currency list comes from events, not orders, so a currency whose events have no
        // counted orders still appears, with a total of 0.
        var eventCounts = await events
            .GroupBy(e => e.Currency)
            .Select(g => new { Currency = g.Key, Count = g.Count() })
            .ToListAsync();

        var result = new List<CurrencyRevenue>();
        foreach (var entry in eventCounts.OrderBy(c => c.Currency))
        {
            // Average revenue per event is rounded to two places, for example 250.00 over 3 events
            // gives 83.33.
            var total = orderTotals.FirstOrDefault(t => t.Currency == entry.Currency)?.Total ?? 0m;
            result.Add(new CurrencyRevenue(
                entry.Currency,
                total,
                entry.Count,
                entry.Count == 0 ? 0m : Math.Round(total / entry.Count, 2)));
        }
        return result;
    }

    private static decimal? Average(int value, int divisor)
    {
        // A zero divisor yields null rather than throwing, for example when no tenant had events.
        // Otherwise the result is rounded to one place, so 7 events over 3 tenants gives 2.3.
        return divisor == 0 ? null : Math.Round((decimal)value / divisor, 1);
    }
}
