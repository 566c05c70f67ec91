namespace EvteZo.Dal.Entities;

/// <summary>A preparation station of an event; it prepares the items of its categories.</summary>
public class Station : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EventId { get; set; }
    public Event Event { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public ICollection<StationCategory> Categories { get; set; } = new List<StationCategory>();
}
