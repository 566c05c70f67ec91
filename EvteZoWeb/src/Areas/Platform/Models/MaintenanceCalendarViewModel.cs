namespace EvteZo.Web.Areas.Platform.Models;

/// <summary>
/// Belegungskalender: Auslastung pro Tag (alle Mandanten) für die
/// Wartungsfenster-Planung — näheliegendes unterstützt die Disziplin,
/// 3 Monate vorher anzukündigen.
/// </summary>
public class MaintenanceCalendarViewModel
{
    /// <summary>Anzuzeigendes Jahr.</summary>
    public int Year { get; set; }

    /// <summary>Erstes wählbares Jahr (erstbestes Event-Datum).</summary>
    public int FirstYear { get; set; }

    /// <summary>
    /// The controller clamps the requested year to the range FirstYear to LastYear.
    /// </summary>
    public int LastYear { get; set; }

    /// <summary>
    /// The server's local date, which is also the start for NextFreeDates.
    /// </summary>
    public DateOnly Today { get; set; }

    /// <summary>Höchste Anzahl Events an einem Tag (0 = keine Belegung).</summary>
    public int MaxCount { get; set; }

    /// <summary>Anzahl belegter Tage.</summary>
    public int OccupiedDays => Occupancy.Count;

    /// <summary>Tag → Anzahl Events (nur belegte Tage).</summary>
    public IDictionary<DateOnly, int> Occupancy { get; set; } = new Dictionary<DateOnly, int>();

    /// <summary>Nächste freie Tage ab heute.</summary>
    public IList<DateOnly> NextFreeDates { get; set; } = new List<DateOnly>();
}
