using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

/// <summary>
/// Start page of the crew area — links into board and delivery.
/// </summary>
public class HomeController : CrewBaseController
{
    /// <summary>
    /// Only links to board and delivery; access rules come from CrewBaseController.
    /// </summary>
    public IActionResult Index() => View();
}
