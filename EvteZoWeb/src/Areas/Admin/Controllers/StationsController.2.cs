/*
 * Admin pages for the stations of one event: listing, creating, editing and deleting them, and
 * mailing access links. Create and Edit share StationFormViewModel. When a form has to be shown
 * again, PopulateFormAsync reloads the event name and category list, because the post does not
 * carry them. In edit mode it also adds the station's access URL and QR image. Every absolute link
 * is built from the current request's scheme, host and path base. Both mail actions check the
 * recipient with IsValidEmail, send an HTML message, store a TempData notice and redirect.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using EvteZo.Common;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Bll;
using System.ComponentModel.DataAnnotations;
using EvteZo.Web.Hubs;
using EvteZo.Web.Infrastructure;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class StationsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly CatalogService _catalog;
    /// <summary>
    /// QrCodeService builds the station and delivery URLs and renders the QR image; each of these
    /// calls needs an absolute base URL taken from the current request.
    /// </summary>
    private readonly QrCodeService _qr;
    private readonly IEmailSender _emailSender;

    public StationsController(EventService events, CatalogService catalog, QrCodeService qr, IEmailSender emailSender)
    {
        _events = events;
        _catalog = catalog;
        _qr = qr;
        _emailSender = emailSender;
    }

    /// <summary>
    /// The event is loaded first, so an unknown eventId returns 404 before any stations are
    /// queried; the view gets the event and the full category list through ViewBag.
    /// </summary>
    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt == null) return NotFound();
        ViewBag.Event = evt;
        ViewBag.Categories = await _catalog.GetCategoriesAsync();
        var stations = await _events.GetStationsAsync(eventId);
        return View(stations);
    }

    [HttpGet]
    public async Task<IActionResult> Create(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt == null) return NotFound();
        // A new station has no Id yet, so the form is filled here directly instead of through
        // PopulateFormAsync, and no access link or QR is produced.
        var model = new StationFormViewModel { EventId = eventId, EventName = evt.Name, Categories = await _catalog.GetCategoriesAsync() };
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(Guid eventId, StationFormViewModel model)
    {
        // The eventId from the route replaces any posted value, so the station is created under
        // the event in the URL and a re-rendered form keeps that event.
        model.EventId = eventId;
        if (!ModelState.IsValid)
        {
            // Validation failed: the event name and categories are not posted back, so they are
            // reloaded before the form is shown again.
            await PopulateFormAsync(model);
            return View(model);
        }

        await _events.CreateStationAsync(eventId, model.Name, model.CategoryIds);
        TempData["Success"] = "Station angelegt.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var station = await _events.GetStationAsync(id);
        if (station == null) return NotFound();
        // The selected categories come from the station's category link records, reduced to their
        // CategoryId values.
        var model = new StationFormViewModel { Id = station.Id, EventId = station.EventId, Name = station.Name, CategoryIds = station.Categories.Select(sc => sc.CategoryId).ToList() };
        await PopulateFormAsync(model);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, Guid eventId, StationFormViewModel model)
    {
        // The id and eventId from the request replace the posted values; eventId is also what the
        // redirect after saving uses.
        model.Id = id; model.EventId = eventId;
        if (!ModelState.IsValid)
        {
            await PopulateFormAsync(model);
            return View(model);
        }

        await _events.UpdateStationCategoriesAsync(id, model.Name, model.CategoryIds);
        TempData["Success"] = "Station gespeichert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    private async Task PopulateFormAsync(StationFormViewModel model)
    {
        // An unknown event gives an empty name instead of an error, so the form still renders.
        model.EventName = (await _events.GetEventAsync(model.EventId))?.Name ?? string.Empty;
        model.Categories = await _catalog.GetCategoriesAsync();
        // The access link and QR image are only added when the model reports IsEdit, since both
        // are built from model.Id.
        if (model.IsEdit)
        {
            // The base joins the current request's scheme, host and path base, so the link points
            // back at the same site even when the app runs under a sub-path.
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            model.AccessUrl = _qr.BuildStationUrl(baseUrl, model.Id);
            model.AccessQr = _qr.RenderPngDataUri(model.AccessUrl, 6);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id, Guid eventId)
    {
        // No success notice is set here; the redirect uses the eventId posted with the form.
        await _events.DeleteStationAsync(id);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendDeliveryLink(Guid eventId, string recipient)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt == null) return NotFound();
        // An invalid address sends the user back to the event's Details page in EventsController
        // with an error notice, not to a page in this controller.
        if (!IsValidEmail(recipient))
        {
            TempData["Error"] = "Bitte eine gültige E-Mail-Adresse eingeben.";
            return RedirectToAction(nameof(EventsController.Details), "Events", new { id = eventId });
        }

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var url = _qr.BuildDeliveryUrl(baseUrl, eventId);
        // The recipient is trimmed before sending, matching the trimmed value that IsValidEmail
        // checked.
        await _emailSender.SendAsync(recipient.Trim(), $"Auslieferung – {evt.Name}",
            $"<p>Zugang zur Auslieferung für <strong>{evt.Name}</strong> (kein Login nötig):</p>" +
            $"<p><a href=\"{url}\">{url}</a></p>");
        TempData["Success"] = $"Auslieferungs-Link an {recipient.Trim()} versendet.";
        return RedirectToAction(nameof(EventsController.Details), "Events", new { id = eventId });
    }

    /// <summary>Mails the per-station access link to an email address.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendAccessLink(Guid id, Guid eventId, string recipient)
    {
        var station = await _events.GetStationAsync(id);
        if (station == null) return NotFound();
        // The event named in the mail is found through the station's own EventId, not through the
        // posted eventId.
        var evt = await _events.GetEventAsync(station.EventId);
        if (evt == null) return NotFound();
        if (!IsValidEmail(recipient))
        {
            TempData["Error"] = "Bitte eine gültige E-Mail-Adresse eingeben.";
            // Both the error path and the success path return to this station's Edit page.
            return RedirectToAction(nameof(Edit), new { id });
        }

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var url = _qr.BuildStationUrl(baseUrl, station.Id);
        await _emailSender.SendAsync(recipient.Trim(), $"Station {station.Name} – {evt.Name}",
            $"<p>Zugang zur Station <strong>{station.Name}</strong> für <strong>{evt.Name}</strong> (kein Login nötig):</p>" +
            $"<p><a href=\"{url}\">{url}</a></p>");
        TempData["Success"] = $"Stations-Link an {recipient.Trim()} versendet.";
        return RedirectToAction(nameof(Edit), new { id });
    }

    private static bool IsValidEmail(string? value)
        => !string.IsNullOrWhiteSpace(value) && (new EmailAddressAttribute().IsValid(value.Trim()));
}
