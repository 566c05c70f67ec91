/*
 * Lets an admin choose which payment methods an event accepts. The GET builds the choices from the
 * methods selectable for the event together with the ids currently assigned, and the POST checks
 * that the event exists, stores the posted ids and redirects back to the same page.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class EventPaymentMethodsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly PaymentMethodService _methods;

    public EventPaymentMethodsController(EventService events, PaymentMethodService methods)
    {
        _events = events;
        _methods = methods;
    }

    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();

        var viewModel = await BuildAsync(evt.Id, evt.Name);
        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(Guid eventId, EventPaymentMethodsViewModel model)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();

        // The posted MethodIds are passed unchanged to SetEventMethodsAsync.
        await _methods.SetEventMethodsAsync(eventId, model.MethodIds);
        TempData["Success"] = "Zahlungsmittel des Anlasses gespeichert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    private async Task<EventPaymentMethodsViewModel> BuildAsync(Guid eventId, string eventName)
    {
        var selectable = await _methods.GetSelectableForEventAsync(eventId);
        var currentIds = await _methods.GetEventMethodIdsAsync(eventId);

        // Inactive methods can appear among the choices and are flagged through IsInactive for the
        // view.
        return new EventPaymentMethodsViewModel
        {
            EventId = eventId,
            EventName = eventName,
            MethodIds = currentIds,
            Choices = selectable
                .Select(p => new PaymentMethodChoice { Id = p.Id, Name = p.Name, IsInactive = !p.IsActive })
                .ToList()
        };
    }
}
