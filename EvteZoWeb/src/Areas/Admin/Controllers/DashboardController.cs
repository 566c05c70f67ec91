/*
 * Serves an event's statistics from the reporting service, either as a full page or as the partial
 * view _DashboardData. Both actions point the currency provider at the event before the statistics
 * are fetched.
 */
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Event dashboard with statistics.</summary>
public class DashboardController : AdminBaseController
{
    private readonly EventService _events;
    private readonly ReportingService _reporting;
    private readonly CurrencyProvider _currency;

    public DashboardController(EventService events, ReportingService reporting, CurrencyProvider currency)
    {
        _events = events;
        _reporting = reporting;
        _currency = currency;
    }

    /// <summary>Dashboard statistics of an event.</summary>
    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId)
    {
        var ev = await _events.GetEventAsync(eventId);
        if (ev == null) return NotFound();

        // The currency provider receives the loaded event itself, so the full page is set up for
        // this event before its dashboard is fetched.
        _currency.UseEvent(ev);
        ViewBag.EventId = eventId;
        var dashboard = await _reporting.GetDashboardAsync(eventId);
        return View(dashboard);
    }

    /// <summary>Partial with the statistics of an event.</summary>
    public async Task<IActionResult> Data(Guid eventId)
    {
        await _currency.UseEventAsync(eventId);
        var dashboard = await _reporting.GetDashboardAsync(eventId);
        // No separate event lookup happens here, so the currency provider gets only the id, and a
        // null dashboard is what turns into 404.
        return dashboard == null ? NotFound() : PartialView("_DashboardData", dashboard);
    }
}
