/*
 * Base for the crew controllers: it places them in the Crew area and admits only users in the
 * TenantAdmin role.
 */
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

[Area("Crew")]
[Authorize(Roles = "TenantAdmin")]
public abstract class CrewBaseController : Controller
{
    protected Guid TenantId => User.GetRequiredTenantId();
}
