/*
 * Shows an event's reporting dashboard: Index renders the full page after checking that the event
 * exists, and Data returns only the _DashboardData partial so the figures can be reloaded without
 * the full page.
 */
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class DashboardController : AdminBaseController
{
    private readonly EventService _events;
    private readonly ReportingService _reporting;

    public DashboardController(EventService events, ReportingService reporting)
    {
        _events = events;
        _reporting = reporting;
    }

    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();

        ViewBag.EventId = eventId;
        var dashboard = await _reporting.GetDashboardAsync(eventId);
        return View(dashboard);
    }

    public async Task<IActionResult> Data(Guid eventId)
    {
        var dashboard = await _reporting.GetDashboardAsync(eventId);
        // Data checks the dashboard result instead of the event and returns 404 when the reporting
        // service yields null.
        return dashboard is null ? NotFound() : PartialView("_DashboardData", dashboard);
    }
}
