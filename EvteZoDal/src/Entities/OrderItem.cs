using EvteZo.Common.Enums;

namespace EvteZo.Dal.Entities;

/// <summary>One line of an order; name and price are copied from the menu when ordered.</summary>
public class OrderItem : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid OrderId { get; set; }
    public Order Order { get; set; } = null!;
    public Guid EventArticleId { get; set; }
    public Guid CategoryId { get; set; }
    public string ArticleName { get; set; } = string.Empty;
    public bool AdultsOnly { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public OrderItemStatus Status { get; set; }
    /// <summary>Name of the station that accepted the line.</summary>
    public string? PreparedBy { get; set; }
    public bool IsDelivered { get; set; }
    public DateTime? DeliveredAt { get; set; }

    public decimal LineTotal => Quantity * UnitPrice;
}
