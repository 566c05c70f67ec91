using EvteZo.Dal.Entities;

namespace EvteZo.Web.Models.Delivery;

/// <summary>New order for a table, entered at the delivery page.</summary>
public class CrewNewOrderViewModel
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public List<EventArticle> Items { get; set; } = [];
    /// <summary>The table label as typed.</summary>
    public string? TableInput { get; set; }
}

/// <summary>Unpaid orders of an event.</summary>
public class CrewOpenPaymentsViewModel
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public List<Order> Orders { get; set; } = [];
    public List<PaymentMethod> PaymentMethods { get; set; } = [];
    public bool DeliveryTracked { get; set; }
}

/// <summary>The open orders of one table.</summary>
public class CrewTableOrdersViewModel
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string? TableInput { get; set; }
    /// <summary>A table was asked for; with Table null it was not found.</summary>
    public bool Searched { get; set; }
    public bool DeliveryTracked { get; set; }
    public Table? Table { get; set; }
    public List<Order> Orders { get; set; } = [];
}
