using EvteZo.Common.Enums;

namespace EvteZo.Dal.Entities;

/// <summary>A club event (Anlass) with its menu, tables, stations and orders.</summary>
public class Event : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateOnly EventDate { get; set; }
    public DateOnly EndDate { get; set; }
    /// <summary>ISO code; null means the club's currency.</summary>
    public string? Currency { get; set; }
    public EventStatus Status { get; set; }
    public bool SkipDeliveryTracking { get; set; }
    public bool SkipStationTracking { get; set; }
    /// <summary>Counter behind the gap-free order numbers of the event.</summary>
    public int LastOrderNumber { get; set; }

    public ICollection<Station> Stations { get; set; } = new List<Station>();
    public ICollection<EventPaymentMethod> PaymentMethods { get; set; } = new List<EventPaymentMethod>();
}
