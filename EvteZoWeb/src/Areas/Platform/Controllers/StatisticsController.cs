/*
 * Shows platform-wide statistics to SuperAdmins, built from periods that PlatformStatisticsService
 * derives from the server's current date. Index queries one result per period and awaits each
 * before the next, so the list keeps the order that BuildPeriods returns. Usage passes the same
 * periods to FeatureUsageService in a single call.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// Aggregierte Systemstatistiken: ausschließlich über
/// <see cref="PlatformStatisticsService"/> (globaler Aggregatzugriff
/// systemadmin/platform_stats) aggregiert — KEINE Begegnungsdaten
/// veranstaltungsübergreifend. Ausschließlich SuperAdmin.
/// </summary>
[Area("Platform")]
[Authorize(Roles = AppRoles.SuperAdmin)]
public class StatisticsController : Controller
{
    private readonly PlatformStatisticsService _statistics;
    private readonly FeatureUsageService _usage;

    public StatisticsController(PlatformStatisticsService statistics, FeatureUsageService usage)
        => (_statistics, _usage) = (statistics, usage);

    /// <summary>Nutzungsstatistik: welche Vereine nutzen welche Funktionen.</summary>
    public async Task<IActionResult> Usage()
    {
        var periods = _statistics.BuildPeriods(DateOnly.FromDateTime(DateTime.Today));
        var report = await _usage.GetAsync(periods);
        return View(report);
    }

    public async Task<IActionResult> Index()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var result = new List<PlatformStatistics>();
        foreach (var period in _statistics.BuildPeriods(today))
        {
            // The awaits run in sequence, so only one query is open at a time and page time grows
            // with the number of periods.
            result.Add(await _statistics.GetAsync(period));
        }

        return View(result);
    }
}
