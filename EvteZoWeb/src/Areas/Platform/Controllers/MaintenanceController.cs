using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Platform.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// Belegungskalender: Auslastung je Tag (Anzahl Events, alle Mandanten) als
/// Hilfe für Wartungsfenster — präventive Arbeit so planen, dass möglichst
/// wenige Veranstaltungen betroffen sind; 3 Monate Vorlauf ist Pflicht.
/// Nur lesender Überblick (nichts wird gesperrt).
/// </summary>
[Area("Platform")]
[Authorize(Roles = AppRoles.SuperAdmin)]
public class MaintenanceController : Controller
{
    private readonly MaintenanceCalendarService _calendar;
    /// <summary>
    /// How many upcoming free days are listed, counted from today.
    /// </summary>
    private const int FreeDateCount = 10;

    public MaintenanceController(MaintenanceCalendarService calendar)
        => _calendar = calendar;

    public async Task<IActionResult> Index(int? year)
    {
        // Uses the server's local date.
        var today = DateOnly.FromDateTime(DateTime.Today);

        var (firstYear, lastYear) = await _calendar.GetEventYearRangeAsync(today.Year);
        // A missing year means the current year, and every value is clamped to the event year
        // range. For example, with a range of 2023 to 2026, ?year=2030 shows 2026.
        var shownYear = Math.Clamp(year ?? today.Year, firstYear, lastYear);

        // Covers the whole calendar year, from 1 January to 31 December inclusive.
        var occupancy = await _calendar.GetOccupancyAsync(
            new DateOnly(shownYear, 1, 1), new DateOnly(shownYear, 12, 31));
        var nextFree = await _calendar.GetNextFreeDatesAsync(today, FreeDateCount);

        // Max() throws on an empty sequence, so a year with no events gives MaxCount 0.
        return View(new MaintenanceCalendarViewModel
        {
            Year = shownYear,
            FirstYear = firstYear,
            LastYear = lastYear,
            Today = today,
            Occupancy = occupancy,
            MaxCount = occupancy.Count == 0 ? 0 : occupancy.Values.Max(),
            NextFreeDates = nextFree
        });
    }
}
