/*
 * Shows the start page of the Platform area, reachable only by the SuperAdmin role.
 */
using EvteZo.Bll;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

[Area("Platform")]
[Authorize(Roles = AppRoles.SuperAdmin)]
public class HomeController : Controller
{
    public IActionResult Index() => View();
}
