/*
 * Assigns a Category to a Station and is filtered by tenant.
 */
namespace EvteZo.Dal.Entities;

public class StationCategory : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid StationId { get; set; }
    public Guid CategoryId { get; set; }
}
