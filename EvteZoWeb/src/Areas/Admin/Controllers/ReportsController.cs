/*
 * Serves the admin reporting pages: an event list, a per-event report view and a CSV download of
 * the same report. Both report actions fetch through ReportingService and return 404 when no
 * report exists for the id.
 */
using System.Text;
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers
{
    public class ReportsController : AdminBaseController
    {
        private readonly EventService _events;
        private readonly ReportingService _reporting;
        private readonly CurrencyProvider _currency;

        public ReportsController(EventService events, ReportingService reporting, CurrencyProvider currency)
        {
            _events = events;
            _reporting = reporting;
            _currency = currency;
        }

        // Uebersicht: alle Veranstaltungen
        [HttpGet]
        public async Task<IActionResult> Index()
        {
            var events = await _events.GetEventsAsync();
            return View(events);
        }

        [HttpGet]
        public async Task<IActionResult> Event(Guid eventId)
        {
            var report = await _reporting.GetEventReportAsync(eventId);
            if (report == null) return NotFound();
            // Called only after the report is found and before the view renders; the CSV action
            // does not call it.
            await _currency.UseEventAsync(eventId);
            ViewBag.EventId = eventId;
            return View(report);
        }

        [HttpGet]
        public async Task<IActionResult> Csv(Guid eventId)
        {
            var report = await _reporting.GetEventReportAsync(eventId);
            if (report == null) return NotFound();
            var csv = _reporting.ToCsv(report);
            // Prepends the UTF-8 byte order mark so spreadsheet programs recognise the encoding
            // and show umlauts correctly.
            var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
            // The event name goes into the file name unchanged.
            var fileName = $"Auswertung_{report.EventName}_{report.EventDate:yyyy-MM-dd}.csv";
            return File(bytes, "text/csv", fileName);
        }
        
    }
}
