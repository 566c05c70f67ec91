/*
 * Builds printable QR code sheets for admins. Each action resolves the event, either directly or
 * through a table or station, returning 404 if anything is missing. It derives the site's absolute
 * base URL from the current request and asks the QR service for the target URL and its PNG data
 * URI. The results are passed to a view as QrCodeItem entries. The event sheet holds one code per
 * table, while the table, delivery and station sheets hold a single code.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>
/// Generates printable QR code sheets.
/// </summary>
public class QrController : AdminBaseController
{
    private readonly EventService _events;
    private readonly QrCodeService _qr;

    public QrController(EventService events, QrCodeService qr)
    {
        _events = events;
        _qr = qr;
    }

    /// <summary>QR sheet printout for an event: table-order QRs.</summary>
    public async Task<IActionResult> Sheet(Guid eventId)
    {
        var ev = await _events.GetEventAsync(eventId);
        if (ev is null) return NotFound();

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";

        // Codes keep the order the tables are returned in; an event without tables still renders
        // the sheet with an empty list.
        var codes = (await _events.GetTablesAsync(eventId))
            .Select(t =>
            {
                var url = _qr.BuildOrderUrl(baseUrl, eventId, t.Id);
                return new QrCodeItem(t.Label, url, _qr.RenderPngDataUri(url, 8));
            })
            .ToList();


        return View(new QrSheetViewModel
        {
            EventId = eventId,
            EventName = ev.Name,
            Codes = codes
        });
    }

    public async Task<IActionResult> TableSheet(Guid tableId)
    {
        var table = await _events.GetTableAsync(tableId);
        if (table is null) return NotFound();

        // The table only carries its EventId, so the event is loaded separately to get its name.
        var ev = await _events.GetEventAsync(table.EventId);
        if (ev is null) return NotFound();

        var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
        var url = _qr.BuildOrderUrl(baseUrl, ev.Id, table.Id);

        // Reuses the event sheet's view so a single table prints in the same layout.
        return View("Sheet", new QrSheetViewModel
        {
            EventId = ev.Id,
            EventName = ev.Name,
            Codes =
            [
                new QrCodeItem(table.Label, url, _qr.RenderPngDataUri(url, 8))
            ]
        });
    }

/// <summary>Delivery QR sheet printout.</summary>
public async Task<IActionResult> DeliverySheet(Guid eventId)
{
    var ev = await _events.GetEventAsync(eventId);
    if (ev is null) return NotFound();

    var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
    // The delivery URL depends only on the event, not on a table.
    var url = _qr.BuildDeliveryUrl(baseUrl, eventId);

    return View(new QrSheetViewModel
    {
        EventId = eventId,
        EventName = ev.Name,
        Codes =
        [
            new QrCodeItem("Auslieferung", url, _qr.RenderPngDataUri(url, 8))
        ]
    });
}

/// <summary>
/// Printout for a single station.
/// </summary>
public async Task<IActionResult> StationSheet(Guid stationId)
{
    var station = await _events.GetStationAsync(stationId);
    if (station is null) return NotFound();

    var ev = await _events.GetEventAsync(station.EventId);
    if (ev is null) return NotFound();

    var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
    var url = _qr.BuildStationUrl(baseUrl, stationId);

    // The station id is passed via ViewBag in addition to the shared model.
    ViewBag.StationId = stationId;
    return View(new QrSheetViewModel
    {
        EventId = ev.Id,
        EventName = ev.Name,
        Codes =
        [
            new QrCodeItem(station.Name, url, _qr.RenderPngDataUri(url, 8))
        ]
    });
}
}
