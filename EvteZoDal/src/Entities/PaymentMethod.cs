/*
 * A payment option of a tenant; SortOrder sets its position.
 */
namespace EvteZo.Dal.Entities;

public class PaymentMethod : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
