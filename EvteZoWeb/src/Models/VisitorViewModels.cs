using System.ComponentModel.DataAnnotations;
using EvteZo.Dal.Entities;

namespace EvteZo.Web.Models.Visitor;

/// <summary>The guest's menu at one table.</summary>
public class VisitorMenuViewModel
{
    public Event Event { get; set; } = null!;
    public Table Table { get; set; } = null!;
    public string Token { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public List<EventArticle> Items { get; set; } = [];
    /// <summary>Orders placed earlier from this browser at the event.</summary>
    public List<Order> PriorOrders { get; set; } = [];
}

/// <summary>The name page shown before the first order.</summary>
public class VisitorNameViewModel
{
    public Guid EventId { get; set; }
    public Guid TableId { get; set; }
    public string? Token { get; set; }
    public string? EventName { get; set; }
    public string? TableLabel { get; set; }

    [Required(ErrorMessage = "Bitte Ihren Namen angeben."), StringLength(100), Display(Name = "Ihr Name")]
    public string Name { get; set; } = string.Empty;
}
