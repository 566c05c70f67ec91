namespace EvteZo.Dal.Entities;

/// <summary>
/// A row that belongs to one club: filtered to the current tenant and stamped with it on insert.
/// </summary>
public interface ITenantOwned
{
    Guid TenantId { get; set; }
}
