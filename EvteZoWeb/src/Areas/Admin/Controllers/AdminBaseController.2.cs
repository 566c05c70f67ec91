/*
 * Base for admin-area controllers, open only to the two admin roles, that resolves the current
 * tenant per request and redirects to the platform tenant list before any action runs when no
 * tenant is set.
 */
using EvteZo.Dal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace EvteZo.Web.Areas.Admin.Controllers;

[Area("Admin")]
[Authorize(Roles = "TenantAdmin,SuperAdmin")]
public abstract class AdminBaseController : Controller
{
    protected Guid TenantId => HttpContext.RequestServices.GetRequiredService<ITenantProvider>().TenantId
        ?? throw new InvalidOperationException("No tenant context for the admin area.");

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var tenantProvider = HttpContext.RequestServices.GetRequiredService<ITenantProvider>();
        if (tenantProvider.TenantId is null)
        {
            // Setting Result skips the action, so actions do not reach the TenantId exception.
            context.Result = RedirectToAction("Index", "Tenants", new { area = "Platform" });
        }

        base.OnActionExecuting(context);
    }
}
