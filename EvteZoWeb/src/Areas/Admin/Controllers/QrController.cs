/*
 * Builds printable QR-code sheets for an event's tables, for one table, for the event's delivery
 * point and for a station. Each action loads the needed entities through EventService and returns
 * 404 when any is missing. It then derives an absolute base URL from the current request and asks
 * QrCodeService for the target URL and a PNG data URI. The resulting QrCodeItem list is wrapped in
 * a QrSheetViewModel for the view.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers
{
    public class QrController : AdminBaseController
    {
        private readonly EventService _events;
        private readonly QrCodeService _qr;

        public QrController(EventService events, QrCodeService qr)
        {
            _events = events;
            _qr = qr;
        }

        public async Task<IActionResult> Sheet(Guid eventId)
        {
            var ev = await _events.GetEventAsync(eventId);
            if (ev == null) return NotFound();
            // PathBase is included so the encoded links still resolve when the app runs under a
            // sub-path; scheme and host come from the incoming request, so codes point at whatever
            // address the admin used.
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            var tables = await _events.GetTablesAsync(eventId);
            // One code per table in the order GetTablesAsync returns them; an event without tables
            // still renders the sheet with an empty list.
            var codes = tables.Select(t =>
            {
                var url = _qr.BuildOrderUrl(baseUrl, eventId, t.Id);
                return new QrCodeItem(t.Label, url, _qr.RenderPngDataUri(url, 8));
            }).ToList();
            return View(new QrSheetViewModel { EventId = eventId, EventName = ev.Name, Codes = codes });
        }

        public async Task<IActionResult> TableSheet(Guid id)
        {
            var table = await _events.GetTableAsync(id);
            if (table == null) return NotFound();
            // The event is looked up through the table's EventId to get its name, and a table
            // whose event no longer exists yields 404.
            var ev = await _events.GetEventAsync(table.EventId);
            if (ev == null) return NotFound();
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            var url = _qr.BuildOrderUrl(baseUrl, ev.Id, table.Id);
            var codes = new List<QrCodeItem> { new QrCodeItem(table.Label, url, _qr.RenderPngDataUri(url, 8)) };
            // Reuses the Sheet view explicitly because the model has the same shape as the event
            // sheet.
            return View("Sheet", new QrSheetViewModel { EventId = ev.Id, EventName = ev.Name, Codes = codes });
        }

        public async Task<IActionResult> DeliverySheet(Guid eventId)
        {
            var ev = await _events.GetEventAsync(eventId);
            if (ev == null) return NotFound();
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            var url = _qr.BuildDeliveryUrl(baseUrl, eventId);
            var codes = new List<QrCodeItem> { new QrCodeItem("Auslieferung", url, _qr.RenderPngDataUri(url, 8)) };
            return View(new QrSheetViewModel { EventId = eventId, EventName = ev.Name, Codes = codes });
        }
        public async Task<IActionResult> StationSheet(Guid id)
        {
            var station = await _events.GetStationAsync(id);
            if (station == null) return NotFound();
            var ev = await _events.GetEventAsync(station.EventId);
            if (ev == null) return NotFound();
            var baseUrl = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";
            // The station URL is built from the station id alone, without the event id.
            var url = _qr.BuildStationUrl(baseUrl, id);
            // Only this action puts the station id into ViewBag for the view.
            ViewBag.StationId = id;
            var codes = new List<QrCodeItem> { new QrCodeItem(station.Name, url, _qr.RenderPngDataUri(url, 8)) };
            return View(new QrSheetViewModel { EventId = ev.Id, EventName = ev.Name, Codes = codes });
        }
    }
}
