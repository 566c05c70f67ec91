/*
 * A labelled table of one event, owned by a tenant.
 */
namespace EvteZo.Dal.Entities;

public class Table : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EventId { get; set; }
    public string Label { get; set; } = string.Empty;
}
