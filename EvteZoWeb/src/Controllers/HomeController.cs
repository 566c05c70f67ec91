using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Controllers;

/// <summary>The public start page with the way to login and registration.</summary>
[AllowAnonymous]
public class HomeController : Controller
{
    public IActionResult Index() => View();
}
