using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Kalender-Belegung der Wartungs-Termine (Reiter „Wartungs-Kalender" im
/// Wartungsbereich). Pro Tag wird gezählt, wie viele Events den Tag abdecken:
/// 0 = frei, ≥ 1 = belegt. Bewusst tagesgenau statt zeitgenau.
///
/// Querschnitts-Ansicht: liest bewusst MANDANTEN-ÜBERGREIFEND (IgnoreQueryFilters),
/// sieht also auch Wartungs-Zeiträume fremder Mandanten — nur deren Zeiträume.
///
/// Ladestrategie: Die Spannen werden per LINQ auf der DB gefiltert und per
/// Projektion geladen; gezählt wird im Speicher.
/// </summary>
public class MaintenanceCalendarService
{
    private readonly ApplicationDbContext _db;

    public const int MaxScanDays = 800;

    public MaintenanceCalendarService(ApplicationDbContext db) => _db = db;

    /// <summary>
    /// Belegung je Tag im Kernbereich [from, to]: Key = Datum, Value = Anzahl
    /// überlappender Events. Tage ohne Eintrag sind frei.
    /// Mehrtägige Events markieren alle ihre Tage mit +1.
    /// </summary>
    public async Task<Dictionary<DateOnly, int>> GetOccupancyAsync(DateOnly from, DateOnly to)
    {
        var occupancy = new Dictionary<DateOnly, int>();
        // A reversed range returns an empty map, which reads as "all free" and not as an error.
        if (to < from) return occupancy;

        // Nur die Spannen, die den Bereich berühren; gezählt wird im Speicher
        // (Spannen × Tage).
        var spans = await _db.Events.IgnoreQueryFilters()
            .AsNoTracking()
            .Where(e => e.EventDate <= to && e.EndDate >= from)
            .Select(e => new EventSpan(e.EventDate, e.EndDate))
            .ToListAsync();

        foreach (var s in spans)
        {
            // Clamping to [from, to] keeps days outside the requested range out of the result,
            // even when a span reaches beyond it.
            var start = s.Start > from ? s.Start : from;
            var end = s.End < to ? s.End : to;
            for (var d = start; d <= end; d = d.AddDays(1))
                occupancy[d] = occupancy.TryGetValue(d, out var cur) ? cur + 1 : 1;
        }

        return occupancy;
    }

    /// <summary>
    /// Nächste freie Tage ab <paramref name="from"/> (inkl.), höchstens
    /// <see cref="MaxScanDays"/> Tage in die Zukunft gescannt. Liefert weniger als
    /// <paramref name="count"/> Datenpunkte, wenn innerhalb des Scan-Limits nicht so
    /// viele freie Tage existieren.
    /// </summary>
    public async Task<List<DateOnly>> GetNextFreeDatesAsync(DateOnly from, int count)
    {
        var free = new List<DateOnly>();
        if (count <= 0) return free;

        var horizon = from.AddDays(MaxScanDays);
        var occupancy = await GetOccupancyAsync(from, horizon);

        // The horizon is inclusive, so up to MaxScanDays + 1 days are checked. With from = Jan 1
        // that is 801 days ending on the horizon day.
        for (var d = from; free.Count < count && d <= horizon; d = d.AddDays(1))
            if (!occupancy.ContainsKey(d)) free.Add(d);

        return free;
    }

    /// <summary>
    /// Navigierbarer Jahresbereich (Min/Max) aus dem Eventbestand, stets inkl. des
    /// aktuellen Jahres. Mandantenübergreifend gelesen (Reiter des Wartungsbereichs).
    /// </summary>
    public async Task<(int MinYear, int MaxYear)> GetEventYearRangeAsync(int currentYear)
    {
        var events = _db.Events.IgnoreQueryFilters()
            .AsNoTracking();

        // The nullable cast makes an empty table yield null instead of throwing; the fallbacks
        // below then use currentYear.
        var minDate = await events
            .MinAsync(e => (DateOnly?)e.EventDate);

        // EndDate rather than EventDate, so a multi-day event that ends in the next year extends
        // the range.
        var maxDate = await events
            .MaxAsync(e => (DateOnly?)e.EndDate);

        // Example: events span 2019 to 2031 and currentYear is 2025, giving (2019, 2031). With no
        // events at all, the result is (2025, 2025).
        var min = Math.Min(minDate?.Year ?? currentYear, currentYear);
        var max = Math.Max(maxDate?.Year ?? currentYear, currentYear);
        return (min, max);
    }

    /// <summary>
    /// Projection target, so only the two dates are loaded instead of full entities.
    /// </summary>
    private record EventSpan(DateOnly Start, DateOnly End);
}
