/*
 * Links a PaymentMethod to one Event and is filtered by tenant.
 */
namespace EvteZo.Dal.Entities;

public class EventPaymentMethod : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EventId { get; set; }
    public Guid PaymentMethodId { get; set; }
    public PaymentMethod PaymentMethod { get; set; } = null!;
}
