using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

/// <summary>
/// Base for the crew area (board + delivery).
/// </summary>
[Area("Crew")]
[Authorize(Roles = "TenantAdmin")]
public abstract class CrewBaseController : Controller
{
    /// <summary>Tenant of the authenticated crew user.</summary>
    protected Guid TenantId => User.GetRequiredTenantId();
}
