/*
 * One order at an event and table, holding its items, status, payment and total. OrderNumber is
 * unique within its event, as set in the context. The row also carries an xmin concurrency token
 * from the context, so when two writers change one order, the later save fails.
 */
using EvteZo.Common.Enums;

namespace EvteZo.Dal.Entities;

public class Order : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EventId { get; set; }
    public Event Event { get; set; } = null!;
    public Guid TableId { get; set; }
    public Table Table { get; set; } = null!;
    public int OrderNumber { get; set; }
    public OrderStatus Status { get; set; }
    public bool IsPaid { get; set; }
    public Guid? PaymentMethodId { get; set; }
    public PaymentMethod? PaymentMethod { get; set; }
    /// <summary>
    /// Stored as a figure of its own rather than summed from Items when read.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string? Note { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>The guest's browser session; null for orders entered by the crew.</summary>
    public Guid? VisitorSessionId { get; set; }
    /// <summary>
    /// Set to UTC when the object is created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public ICollection<OrderItem> Items { get; set; } = new List<OrderItem>();
}
