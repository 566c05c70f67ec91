/*
 * Admin pages for one event's stations: list them, create, edit and delete them with their
 * category assignments, and e-mail no-login access links. GET actions load the event or station
 * and return 404 if it is missing. POST actions first copy the route ids onto the model; on
 * invalid input they call PopulateFormAsync to refill the display-only data before showing the
 * form again. Successful writes put a message in TempData and redirect to the event's station
 * list. The mail actions build absolute links from the current request, so a link points at the
 * host and path base the admin used.
 */
using System.ComponentModel.DataAnnotations;
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Stationen eines Events verwalten inkl. Kategorie-Zuordnung.</summary>
public class StationsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly CatalogService _catalog;
    private readonly QrCodeService _qr;
    private readonly IEmailSender _emailSender;

    public StationsController(EventService events, CatalogService catalog,
                              QrCodeService qr, IEmailSender emailSender)
    {
        _events = events;
        _catalog = catalog;
        _qr = qr;
        _emailSender = emailSender;
    }

    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();
        ViewBag.Event = evt;
        ViewBag.Categories = await _catalog.GetCategoriesAsync();
        var stations = await _events.GetStationsAsync(eventId);
        return View(stations);
    }

    [HttpGet]
    public async Task<IActionResult> Create(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();
        // The create form gets no access URL or QR image, because a station has no id before it is
        // saved.
        var model = new StationFormViewModel { EventId = eventId, EventName = evt.Name, Categories = await _catalog.GetCategoriesAsync() };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(Guid eventId, StationFormViewModel model)
    {
        // The route eventId overrides any posted value, so repopulating the form and the redirect
        // both use the route's event.
        model.EventId = eventId;
        // EventName and Categories are not posted back, so showing the form again without
        // PopulateFormAsync would leave the category list empty.
        if (!ModelState.IsValid) { await PopulateFormAsync(model); return View(model); }
        await _events.CreateStationAsync(eventId, model.Name, model.CategoryIds);
        TempData["Success"] = "Station angelegt.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var st = await _events.GetStationAsync(id);
        if (st is null) return NotFound();
        var model = new StationFormViewModel
        {
            Id = st.Id,
            EventId = st.EventId,
            Name = st.Name,
            CategoryIds = st.Categories.Select(sc => sc.CategoryId).ToList()
        };
        // Besides the event name and categories, PopulateFormAsync adds the access link and QR
        // image when model.IsEdit is true.
        await PopulateFormAsync(model);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, Guid eventId, StationFormViewModel model)
    {
        // Both ids come from the route and overwrite whatever the form posted for them.
        model.Id = id;
        model.EventId = eventId;
        if (!ModelState.IsValid) { await PopulateFormAsync(model); return View(model); }
        await _events.UpdateStationCategoriesAsync(id, model.Name, model.CategoryIds);
        TempData["Success"] = "Station gespeichert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    private async Task PopulateFormAsync(StationFormViewModel model)
    {
        var evt = await _events.GetEventAsync(model.EventId);
        // If the event no longer exists, the form shows an empty event name instead of failing.
        model.EventName = evt?.Name ?? string.Empty;
        model.Categories = await _catalog.GetCategoriesAsync();

        // QR/URL fuer diese Station (nur wenn bereits gespeichert)
        if (model.IsEdit)
        {
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            model.AccessUrl = _qr.BuildStationUrl(baseUrl, model.Id);
            // The returned data URI can be embedded directly as an image source in the view; 6 is
            // passed through unchanged to the renderer.
            model.AccessQr = _qr.RenderPngDataUri(model.AccessUrl, 6);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id, Guid eventId)
    {
        // The redirect happens whatever the delete returns, and no TempData message is set.
        await _events.DeleteStationAsync(id);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    // ----- Zugang(e) per E-Mail verschicken -----

    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("mail")]
    public async Task<IActionResult> SendDeliveryLink(Guid eventId, string recipient)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();
        // The address is only checked after the event is found; an invalid address sends the admin
        // back to the event's details page with an error, not to a form.
        if (!IsValidEmail(recipient))
        {
            TempData["Error"] = "Bitte eine gültige E-Mail-Adresse eingeben.";
            return RedirectToAction("Details", "Events", new { id = eventId });
        }
        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var url = _qr.BuildDeliveryUrl(baseUrl, eventId);
        // The address is trimmed here to match the trimmed value that IsValidEmail checked.
        await _emailSender.SendAsync(recipient.Trim(), "Auslieferung – " + evt.Name,
            $"<p>Zugang zur Auslieferung für <strong>{evt.Name}</strong> (kein Login nötig):</p>" +
            $"<p><a href=\"{url}\">{url}</a></p>");
        TempData["Success"] = "Auslieferungs-Link an " + recipient.Trim() + " versendet.";
        return RedirectToAction("Details", "Events", new { id = eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("mail")]
    public async Task<IActionResult> SendAccessLink(Guid id, Guid eventId, string recipient)
    {
        var station = await _events.GetStationAsync(id);
        if (station is null) return NotFound();
        // The event is loaded through the station's own EventId, not through the posted eventId.
        var evt = await _events.GetEventAsync(station.EventId);
        if (evt is null) return NotFound();
        if (!IsValidEmail(recipient))
        {
            TempData["Error"] = "Bitte eine gültige E-Mail-Adresse eingeben.";
            // On an invalid address the admin goes back to this station's edit page with the error
            // message.
            return RedirectToAction(nameof(Edit), new { id });
        }
        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var url = _qr.BuildStationUrl(baseUrl, station.Id);
        await _emailSender.SendAsync(recipient.Trim(), "Station " + station.Name + " – " + evt.Name,
            $"<p>Zugang zur Station <strong>{station.Name}</strong> für <strong>{evt.Name}</strong> (kein Login nötig):</p>" +
            $"<p><a href=\"{url}\">{url}</a></p>");
        TempData["Success"] = "Stations-Link an " + recipient.Trim() + " versendet.";
        return RedirectToAction(nameof(Edit), new { id });
    }

    private static bool IsValidEmail(string? value) =>
        !string.IsNullOrWhiteSpace(value) && new EmailAddressAttribute().IsValid(value.Trim());
}
