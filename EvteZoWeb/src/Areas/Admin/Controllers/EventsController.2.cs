/*
 * Admin MVC controller for events: it lists, creates, edits, deletes and copies events, changes
 * their status, and shows a details page. Each POST action checks the antiforgery token and
 * usually the model state, then calls EventService. On failure it copies the service's errors into
 * ModelState and shows the form again. On success it stores a TempData success message and
 * redirects to Details or Index, so a browser refresh does not post the form again. Details puts
 * counts of tables, stations, menu articles and payment methods into ViewBag, and builds a
 * delivery URL and its QR image from the current request.
 */
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class EventsController(EventService events) : AdminBaseController
{
    public async Task<IActionResult> Index()
    {
        var list = await events.GetEventsAsync();
        return View(list);
    }

    [HttpGet]
    public IActionResult Create() =>
        View(new EventFormViewModel { EventDate = DateOnly.FromDateTime(DateTime.Today) });

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(EventFormViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        var result = await events.CreateEventAsync(model.Name, model.EventDate, model.EndDate);
        if (!result.Succeeded)
        {
            // Service errors belong to no single field, so they go under the empty key and appear
            // in the model-level validation summary.
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
            return View(model);
        }

        TempData["Success"] = "Anlass angelegt.";
        // Value is only read after Succeeded has been checked, and the redirect opens the new
        // event's Details.
        return RedirectToAction(nameof(Details), new { id = result.Value!.Id });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var ev = await events.GetEventAsync(id);
        if (ev is null) return NotFound();
        return View(new EventFormViewModel
        {
            Id = ev.Id, Name = ev.Name, EventDate = ev.EventDate, EndDate = ev.EndDate
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, EventFormViewModel model)
    {
        // The route id replaces any Id posted in the form, so the update and any redisplayed form
        // both use the event from the URL.
        model.Id = id;
        if (!ModelState.IsValid) return View(model);
        var result = await events.UpdateEventAsync(id, model.Name, model.EventDate, model.EndDate);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
            return View(model);
        }

        TempData["Success"] = "Anlass aktualisiert.";
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Loading the event first gives a 404 for an unknown id and keeps its name for the message
        // after the delete.
        var ev = await events.GetEventAsync(id);
        if (ev is null) return NotFound();
        await events.DeleteEventAsync(id);
        TempData["Success"] = $"Anlass '{ev.Name}' wurde gelöscht.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetStatus(Guid id, EventStatus status)
    {
        // The status change is awaited and Details is shown again; no result is inspected here.
        await events.SetStatusAsync(id, status);
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpGet]
    public async Task<IActionResult> Duplicate(Guid id)
    {
        var ev = await events.GetEventAsync(id);
        if (ev is null) return NotFound();
        // The suggested name is the original with " - Kopie" appended, so "Sommerfest" becomes
        // "Sommerfest - Kopie".
        return View(new DuplicateEventViewModel { Id = id, Name = ev.Name + " - Kopie" });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Duplicate(DuplicateEventViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        var copy = await events.DuplicateEventAsync(model.Id, model.Name);
        // A null copy from the service is treated as a missing source event.
        if (copy is null) return NotFound();
        TempData["Success"] = "Anlass wurde kopiert (ohne Bestellungen).";
        return RedirectToAction(nameof(Details), new { id = copy.Id });
    }

    /// <summary>
    /// The QR and payment-method services are injected into this action only, through FromServices,
    /// rather than through the constructor.
    /// </summary>
    public async Task<IActionResult> Details(Guid id,
        [FromServices] QrCodeService qr, [FromServices] PaymentMethodService paymentMethods)
    {
        var ev = await events.GetEventAsync(id);
        if (ev is null) return NotFound();

        ViewBag.TableCount = (await events.GetTablesAsync(id)).Count;
        ViewBag.StationCount = (await events.GetStationsAsync(id)).Count;
        ViewBag.MenuCount = (await events.GetEventArticlesAsync(id)).Count;
        ViewBag.PaymentMethodCount = await paymentMethods.CountEventMethodsAsync(id);

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var deliveryUrl = qr.BuildDeliveryUrl(baseUrl, id);
        ViewBag.DeliveryUrl = deliveryUrl;
        // The QR image of the delivery URL is passed to the view; the argument 6 is handed through
        // unchanged.
        ViewBag.DeliveryQr = qr.RenderPngDataUri(deliveryUrl, 6);

        return View(ev);
    }
}
