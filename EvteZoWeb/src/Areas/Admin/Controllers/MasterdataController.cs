/*
 * Shows the master data overview by asking the shared overview builder for the "Masterdata" entry
 * of the current tenant and rendering it in the common AdminOverview view.
 */
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>The master data overview.</summary>
public class MasterdataController : AdminBaseController
{
    private readonly AdminOverviewBuilder _overview;

    public MasterdataController(AdminOverviewBuilder overview)
    {
        _overview = overview;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var model = await _overview.BuildAsync("Masterdata", TenantId);
        return View("AdminOverview", model);
    }
}
