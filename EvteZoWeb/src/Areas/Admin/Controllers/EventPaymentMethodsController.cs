/*
 * Lets an admin choose which payment methods an event offers. The GET action looks up the event
 * and builds a form from the methods selectable for it and the ids already assigned to it. The
 * POST action replaces the assignment with the submitted ids, then redirects back to the GET, so a
 * browser reload does not post the form again.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Assignment of the payment methods usable at an event.</summary>
public class EventPaymentMethodsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly PaymentMethodService _methods;

    public EventPaymentMethodsController(EventService events, PaymentMethodService methods)
    {
        _events = events;
        _methods = methods;
    }

    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId)
    {
        var ev = await _events.GetEventAsync(eventId);
        if (ev == null) return NotFound();

        var model = await BuildAsync(ev.Id, ev.Name);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(Guid eventId, EventPaymentMethodsViewModel model)
    {
        var ev = await _events.GetEventAsync(eventId);
        if (ev == null) return NotFound();

        // The submitted MethodIds are passed on as they stand; the choice list is not rebuilt for
        // this request, because the redirect rebuilds it.
        await _methods.SetEventMethodsAsync(eventId, model.MethodIds);
        TempData["Success"] = "Zahlungsmittel des Anlasses gespeichert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    private async Task<EventPaymentMethodsViewModel> BuildAsync(Guid eventId, string eventName)
    {
        var selectable = await _methods.GetSelectableForEventAsync(eventId);
        var assignedIds = await _methods.GetEventMethodIdsAsync(eventId);

        // Choices come from the selectable list and MethodIds from the stored assignment; a
        // selectable method that is not active is still listed, flagged by IsInactive.
        return new EventPaymentMethodsViewModel
        {
            EventId = eventId,
            EventName = eventName,
            MethodIds = assignedIds,
            Choices = selectable
                .Select(p => new PaymentMethodChoice
                {
                    Id = p.Id,
                    Name = p.Name,
                    IsInactive = !p.IsActive
                }).ToList()
        };
    }
}
