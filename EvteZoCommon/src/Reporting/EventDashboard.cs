namespace EvteZo.Common.Reporting;

/// <summary>
/// Kennzahlen je Station.
/// </summary>
public record StationKpi(
    string StationName,
    int NewOrders,
    int InPreparationOrders,
    int ReadyOrders,
    decimal PaidRevenue,
    decimal OpenRevenue);

/// <summary>
/// Gesamtzahlen pro Anlass und die Kennzahlen je Station.
/// </summary>
public class EventDashboard
{
    /// <summary>
    /// Set to null! because the creator is expected to fill it; it stays null if never assigned.
    /// </summary>
    public string EventName { get; set; } = null!;
    public int OrdersTotal { get; set; }
    public int OrdersOpen { get; set; }
    public int OrdersReady { get; set; }
    public int OrdersDelivered { get; set; }
    public int OrdersCancelled { get; set; }
    /// <summary>
    /// Revenue and PaidRevenue are independent totals; the class itself does not compute or check
    /// their relationship.
    /// </summary>
    public decimal Revenue { get; set; }
    public decimal PaidRevenue { get; set; }
    /// <summary>
    /// Also set to null!; it must be assigned before being enumerated.
    /// </summary>
    public IList<StationKpi> Stations { get; set; } = null!;
}
