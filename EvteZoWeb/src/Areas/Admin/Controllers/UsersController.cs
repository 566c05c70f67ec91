/*
 * Admin pages for the login users of the current tenant: list, create, edit and delete them, and
 * reset their two-factor setup. Every UserService call is passed TenantId from the base
 * controller. Create and Edit show the form again with the service's errors added as form-wide
 * errors. Delete and ResetTwoFactor always return to the list, with failures shown through
 * TempData or Report.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Benutzerverwaltung (mehrere Logins pro Mandant). Anlegen / Bearbeiten / Löschen.</summary>
public class UsersController : AdminBaseController
{
    private readonly UserService _userService;

    public UsersController(UserService userService)
    {
        _userService = userService;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // The two-factor user ids are handed to the view alongside the user list, separate from
        // the user objects.
        ViewBag.TwoFactorUserIds = await _userService.GetTwoFactorUserIdsAsync(TenantId);
        var users = await _userService.GetUsersAsync(TenantId);
        return View(users);
    }

    [HttpGet]
    public IActionResult Create() => View(new CreateUserViewModel());

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateUserViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        var result = await _userService.CreateUserAsync(TenantId, model.Email, model.Password, model.DisplayName);
        if (!result.Succeeded)
        {
            // The empty key attaches each service error to the form as a whole rather than to a
            // single field.
            foreach (var err in result.Errors) ModelState.AddModelError(string.Empty, err);
            return View(model);
        }
        TempData["Success"] = "Benutzer '" + model.DisplayName + "' wurde angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var user = await _userService.GetUserAsync(TenantId, id);
        if (user is null) return NotFound();
        // A null Email becomes an empty string so the form field always has a value.
        return View(new EditUserViewModel { Id = user.Id, DisplayName = user.DisplayName, Email = user.Email ?? string.Empty });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(EditUserViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        // The user id comes from the posted form, not from the route.
        var result = await _userService.UpdateUserAsync(TenantId, model.Id, model.DisplayName, model.Email);
        if (!result.Succeeded)
        {
            foreach (var err in result.Errors) ModelState.AddModelError(string.Empty, err);
            return View(model);
        }
        TempData["Success"] = "Benutzer aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _userService.DeleteUserAsync(TenantId, id);
        if (!result.Succeeded)
        {
            // Several errors are joined with spaces into one message; on success no message is
            // set.
            TempData["Error"] = string.Join(" ", result.Errors);
        }
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetTwoFactor(Guid id)
    {
        var result = await _userService.ResetTwoFactorAsync(TenantId, id);
        // Report gets the result and a message telling the admin that the user now logs in with
        // the password only and must set up the app again.
        this.Report(result, "Die Zwei-Faktor-Authentifizierung wurde zurückgesetzt. Der Benutzer kann sich jetzt nur mit dem Passwort anmelden und die App neu einrichten.");
        return RedirectToAction(nameof(Index));
    }
}
