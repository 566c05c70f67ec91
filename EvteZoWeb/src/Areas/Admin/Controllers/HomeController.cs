/*
 * Sends the admin area's start page to the events overview.
 */
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class HomeController : AdminBaseController
{
    public IActionResult Index()
    {
        return RedirectToAction("Index", "Events");
    }
}
