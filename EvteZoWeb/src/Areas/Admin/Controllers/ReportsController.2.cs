using EvteZo.Bll.Services;
using EvteZo.Common;
using EvteZo.Common.Reporting;
using Microsoft.AspNetCore.Mvc;
using System.Text;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>
/// Reporting: event sales overview and CSV export.
/// </summary>
public class ReportsController : AdminBaseController
{
    private readonly EventService _events;
    private readonly ReportingService _reporting;

    public ReportsController(EventService events, ReportingService reporting)
    {
        _events = events;
        _reporting = reporting;
    }

    /// <summary>Choose an event to evaluate (also shows past events).</summary>
    public async Task<IActionResult> Index()
    {
        var allEvents = await _events.GetEventsAsync();
        return View(allEvents);
    }

    /// <summary>
    /// Returns 404 when the reporting service yields no report for the id.
    /// </summary>
    public async Task<IActionResult> Event(Guid eventId)
    {
        var report = await _reporting.GetEventReportAsync(eventId);
        if (report is null) return NotFound();

        ViewBag.EventId = eventId;
        return View(report);
    }

    /// <summary>Exports the event report as a UTF-8 CSV file with byte order mark.</summary>
    public async Task<IActionResult> Csv(Guid eventId)
    {
        var report = await _reporting.GetEventReportAsync(eventId);
        if (report is null) return NotFound();

        var csv = _reporting.ToCsv(report);
        // The UTF-8 byte order mark is prepended so spreadsheet programs detect the encoding and
        // show umlauts correctly; GetBytes alone emits no preamble.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
        // The event name goes into the file name unchanged, e.g.
        // "Auswertung_Sommerfest_2024-07-13.csv".
        var fileName = $"Auswertung_{report.EventName}_{report.EventDate:yyyy-MM-dd}.csv";
        return File(bytes, "text/csv", fileName);
    }
}
