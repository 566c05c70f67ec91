/*
 * Lets a tenant admin list, create, edit and delete login users. Every UserService call gets
 * TenantId from AdminBaseController, which ties each operation to the current tenant. When
 * creating or updating fails, the service's error texts become model-level errors and the same
 * form is shown again. A failed delete instead puts the joined errors into TempData and returns to
 * the list.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using EvteZo.Common;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Bll;
using System.ComponentModel.DataAnnotations;
using EvteZo.Web.Hubs;
using EvteZo.Web.Infrastructure;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Tenant-admin management of login users.</summary>
public class UsersController : AdminBaseController
{
    private readonly UserService _userService;

    public UsersController(UserService userService)
    {
        _userService = userService;
    }

    public async Task<IActionResult> Index()
    {
        // TenantId limits the list to the current tenant's users.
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
            // Service errors are added under the empty key, so they show as form-wide messages
            // rather than next to a single field.
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
            return View(model);
        }
        TempData["Success"] = $"Benutzer '{model.DisplayName}' wurde angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var user = await _userService.GetUserAsync(TenantId, id);
        if (user == null) return NotFound();
        // A null email is shown as an empty string so that the form field has a value.
        return View(new EditUserViewModel { Id = user.Id, DisplayName = user.DisplayName, Email = user.Email ?? string.Empty });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(EditUserViewModel model)
    {
        if (!ModelState.IsValid) return View(model);
        // The user id comes from the posted form, and the service receives TenantId along with it.
        var result = await _userService.UpdateUserAsync(TenantId, model.Id, model.DisplayName, model.Email);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors) ModelState.AddModelError(string.Empty, e);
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
        // On failure the error texts are joined with spaces into one TempData message; success
        // sets no notice, and both cases redirect to the list.
        if (!result.Succeeded) TempData["Error"] = string.Join(" ", result.Errors);
        return RedirectToAction(nameof(Index));
    }
}
