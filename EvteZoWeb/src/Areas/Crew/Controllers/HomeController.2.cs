/*
 * Shows the crew area's start page; the access rules come from the base class.
 */
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

public class HomeController : CrewBaseController
{
    public IActionResult Index() => View();
}
