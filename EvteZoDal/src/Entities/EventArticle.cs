namespace EvteZo.Dal.Entities;

/// <summary>An article on an event's menu, with its price and remaining stock.</summary>
public class EventArticle : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid EventId { get; set; }
    public Guid ArticleId { get; set; }
    public Article Article { get; set; } = null!;
    public decimal Price { get; set; }
    public int AvailableQuantity { get; set; }
    public bool IsAvailable { get; set; } = true;
    public int SortOrder { get; set; }
}
