/*
 * Admin actions for listing, creating, editing, duplicating, deleting and showing events, mostly
 * delegating to EventService and redirecting after a successful post. When a service call fails,
 * its errors are copied into ModelState as form-wide errors, so the form is shown again with them.
 * Editing reads the tracking flags before the update and, when a tracked step is switched off,
 * asks BoardService to settle the deliveries left open for it. Details gathers list counts and a
 * QR code for the event's delivery page.
 */
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Management of the organisation's events.</summary>
public class EventsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly CurrencyProvider _currency;
    private readonly BoardService _board;
    private readonly AdminOverviewBuilder _overview;

    public EventsController(EventService events, CurrencyProvider currency, BoardService board, AdminOverviewBuilder overview)
    {
        _events = events;
        _currency = currency;
        _board = board;
        _overview = overview;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // The shared overview builder is called with the key "Events" and the current tenant, and
        // its result is shown in the common AdminOverview view rather than a view of this
        // controller.
        var model = await _overview.BuildAsync("Events", TenantId);
        return View("AdminOverview", model);
    }

    [HttpGet]
    public async Task<IActionResult> All()
    {
        var events = await _events.GetEventsAsync();
        return View(events);
    }

    [HttpGet]
    public IActionResult Create()
    {
        // A new form starts on today's date, with the club's currency code as the default
        // currency.
        return View(new EventFormViewModel { EventDate = DateOnly.FromDateTime(DateTime.Today), Currency = _currency.ClubCode });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(EventFormViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        var result = await _events.CreateEventAsync(model.Name, model.EventDate, model.EndDate,
            model.Currency, model.SkipDeliveryTracking, model.SkipStationTracking);
        if (!result.Succeeded)
        {
            // Errors are added under the empty key, so they belong to the whole form rather than
            // to one field.
            foreach (var error in result.Errors) ModelState.AddModelError(string.Empty, error);
            return View(model);
        }

        TempData["Success"] = "Anlass angelegt.";
        // On success, Value is expected to hold the new event, whose id leads to its details page.
        return RedirectToAction(nameof(Details), new { id = result.Value!.Id });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var ev = await _events.GetEventAsync(id);
        if (ev == null) return NotFound();

        return View(new EventFormViewModel
        {
            Id = ev.Id,
            Name = ev.Name,
            EventDate = ev.EventDate,
            EndDate = ev.EndDate,
            Currency = ev.Currency,
            SkipDeliveryTracking = ev.SkipDeliveryTracking,
            SkipStationTracking = ev.SkipStationTracking
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, EventFormViewModel model)
    {
        // The route id overrides any Id posted with the form, so a form shown again still refers
        // to the event being edited.
        model.Id = id;
        if (!ModelState.IsValid) return View(model);

        // The flags are read before the update so that they can be compared below with the
        // submitted skip flags.
        var (deliveryTrackedBefore, stationTrackedBefore) = await _events.GetTrackedStepsAsync(id);

        var result = await _events.UpdateEventAsync(id, model.Name, model.EventDate, model.EndDate,
            model.Currency, model.SkipDeliveryTracking, model.SkipStationTracking);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors) ModelState.AddModelError(string.Empty, error);
            return View(model);
        }

        // Tracking that was switched off: settle the open deliveries of the step that is no
        // longer taken, so none keeps lingering on the board.
        if (stationTrackedBefore && model.SkipStationTracking)
        {
            // Only one step is settled per edit. If station and delivery tracking are both
            // switched off at once, only this branch runs, passing true.
            await _board.SettleOpenDeliveriesAsync(id, true);
        }
        else if (deliveryTrackedBefore && model.SkipDeliveryTracking)
        {
            // Reached only when the station branch did not apply; passing false settles the
            // delivery step.
            await _board.SettleOpenDeliveriesAsync(id, false);
        }

        TempData["Success"] = "Anlass aktualisiert.";
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var ev = await _events.GetEventAsync(id);
        if (ev == null) return NotFound();

        // The event was loaded before deletion, so its name is still available for the message
        // afterwards.
        await _events.DeleteEventAsync(id);
        TempData["Success"] = $"Anlass '{ev.Name}' wurde gelöscht.";
        return RedirectToAction(nameof(All));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SetStatus(Guid id, EventStatus status)
    {
        // No lookup is done here; an unknown id ends on Details, which returns NotFound.
        await _events.SetStatusAsync(id, status);
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpGet]
    public async Task<IActionResult> Duplicate(Guid id)
    {
        var ev = await _events.GetEventAsync(id);
        if (ev == null) return NotFound();

        // The proposed name is the original name plus " - Kopie", so "Fest" becomes "Fest -
        // Kopie".
        return View(new DuplicateEventViewModel { Id = id, Name = ev.Name + " - Kopie" });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Duplicate(DuplicateEventViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        // A null copy is treated as a missing source event and answered with 404.
        var copy = await _events.DuplicateEventAsync(model.Id, model.Name);
        if (copy == null) return NotFound();

        TempData["Success"] = "Anlass wurde kopiert (ohne Bestellungen).";
        return RedirectToAction(nameof(Details), new { id = copy.Id });
    }

    [HttpGet]
    public async Task<IActionResult> Details(
        Guid id,
        [FromServices] QrCodeService qr,
        [FromServices] PaymentMethodService paymentMethods)
    {
        var ev = await _events.GetEventAsync(id);
        if (ev == null) return NotFound();

        // Each count is the size of the full list fetched from the service.
        ViewBag.TableCount = (await _events.GetTablesAsync(id)).Count;
        ViewBag.StationCount = (await _events.GetStationsAsync(id)).Count;
        ViewBag.MenuCount = (await _events.GetEventArticlesAsync(id)).Count;
        ViewBag.PaymentMethodCount = await paymentMethods.CountEventMethodsAsync(id);

        // QR code linking to the delivery page of this event.
        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        // The base URL is rebuilt from the current request's scheme, host and path base, so the
        // link matches the address the admin is using.
        var deliveryUrl = qr.BuildDeliveryUrl(baseUrl, id);
        ViewBag.DeliveryUrl = deliveryUrl;
        // The same URL is also rendered as a PNG data URI that the view can embed directly.
        ViewBag.DeliveryQr = qr.RenderPngDataUri(deliveryUrl, 6);

        return View(ev);
    }
}
