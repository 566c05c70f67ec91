using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Assigns the tenant's payment methods to an event: one checkbox per method.
/// </summary>
public class EventPaymentMethodsViewModel
{
    /// <summary>
    /// BindNever keeps these values out of model binding. The action has to fill them itself,
    /// including before it re-renders the form after a failed post.
    /// </summary>
    [BindNever, ValidateNever]
    public Guid EventId { get; set; }

    [BindNever, ValidateNever]
    public string EventName { get; set; } = string.Empty;

    /// <summary>Methods to tick, by id.</summary>
    public IList<Guid> MethodIds { get; set; } = [];

    /// <summary>All tenant methods (for rendering the checkboxes).</summary>
    [BindNever, ValidateNever]
    public IList<PaymentMethodChoice> Choices { get; set; } = [];
}

/// <summary>One selectable payment method.</summary>
public class PaymentMethodChoice
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsInactive { get; set; }
}
