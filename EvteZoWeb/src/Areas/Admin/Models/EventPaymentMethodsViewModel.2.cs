/*
 * Backs the form that picks an event's payment methods. The event id, name and choice list are set
 * by the server and ignored on post, so only the checked MethodIds come from the request.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

public class EventPaymentMethodsViewModel
{
    [ValidateNever]
    [BindNever]
    public Guid EventId { get; set; }

    [ValidateNever]
    [BindNever]
    public string EventName { get; set; } = string.Empty;

    [ValidateNever]
    [BindNever]
    public IList<PaymentMethodChoice> Choices { get; set; } = new List<PaymentMethodChoice>();

    public IList<Guid> MethodIds { get; set; } = new List<Guid>();
}
