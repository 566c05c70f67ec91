using EvteZo.Dal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>
/// Base for the tenant admin area (/admin/...): requires the TenantAdmin or
/// SuperAdmin role and runs with the tenant scope of the current tenant.
/// </summary>
[Area("Admin"), Authorize(Roles = "TenantAdmin,SuperAdmin")]
public abstract class AdminBaseController : Controller
{
    /// <summary>
    /// This throws instead of returning Guid.Empty, so a missing tenant can never be used as a
    /// tenant filter value.
    /// </summary>
    protected Guid TenantId =>
        HttpContext.RequestServices.GetRequiredService<ITenantProvider>().TenantId
        ?? throw new InvalidOperationException("No tenant context for the admin area.");

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        // Every admin action works on a tenant scope. Without a chosen tenant
        // the request goes to the tenant list instead.
        var tenantProvider = HttpContext.RequestServices.GetRequiredService<ITenantProvider>();
        // Setting Result short-circuits the action, so actions can read TenantId without hitting
        // the throw.
        if (tenantProvider.TenantId is null)
            context.Result = RedirectToAction("Index", "Tenants", new { area = "Platform" });

        base.OnActionExecuting(context);
    }
}
