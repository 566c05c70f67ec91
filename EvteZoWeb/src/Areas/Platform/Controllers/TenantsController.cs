/*
 * Gives the SuperAdmin a tenant list and create, edit and activate actions, all delegated to
 * TenantService, plus a switch to act as a tenant. Create and Edit share one pattern: invalid
 * input or a failed service result redisplays the form with its errors, and success redirects to
 * Index with a TempData message. Administer writes two HttpOnly cookies holding the tenant's Id
 * and name, then sends the user to the Admin area. StopActing deletes both cookies again.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Platform.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

[Area("Platform")]
[Authorize(Roles = "SuperAdmin")]
public class TenantsController : Controller
{
    private readonly TenantService _tenantService;

    public TenantsController(TenantService tenantService)
    {
        _tenantService = tenantService;
    }

    public async Task<IActionResult> Index()
    {
        var tenants = await _tenantService.GetAllAsync();
        return View(tenants);
    }

    [HttpGet]
    public IActionResult Create() => View(new CreateTenantViewModel());

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateTenantViewModel model)
    {
        if (!ModelState.IsValid)
            return View(model);

        // Creates the tenant and its first admin in one service call, with the admin's credentials
        // taken straight from the form.
        var result = await _tenantService.CreateTenantWithAdminAsync(
            model.Name, model.Slug, model.InfoEmail,
            model.AdminEmail, model.AdminPassword, model.AdminDisplayName);

        if (!result.Succeeded)
        {
            // Errors are added under an empty key, so they appear as model-level messages rather
            // than against a single field.
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error);
            return View(model);
        }

        TempData["Success"] = $"Verein '{model.Name}' wurde mit Admin '{model.AdminEmail}' angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var tenant = await _tenantService.GetByIdAsync(id);
        // An unknown id yields 404 instead of an empty form.
        if (tenant == null)
            return NotFound();

        return View(new EditTenantViewModel
        {
            Id = tenant.Id,
            Name = tenant.Name,
            Slug = tenant.Slug,
            InfoEmail = tenant.InfoEmail
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(EditTenantViewModel model)
    {
        if (!ModelState.IsValid)
            return View(model);

        var result = await _tenantService.UpdateTenantAsync(model.Id, model.Name, model.Slug, model.InfoEmail);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
                ModelState.AddModelError(string.Empty, error);
            return View(model);
        }

        TempData["Success"] = $"Verein '{model.Name}' wurde aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleActive(Guid id, bool isActive)
    {
        // The form posts the desired state, so this one action both activates and deactivates a
        // tenant.
        await _tenantService.SetActiveAsync(id, isActive);
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Impersonate a tenant: sets the acting-tenant cookie and redirects to the admin area.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Administer(Guid id)
    {
        var tenant = await _tenantService.GetByIdAsync(id);
        if (tenant == null)
            return NotFound();

        // Secure follows the current request's scheme, so the cookie is still set over plain HTTP.
        // HttpOnly keeps it away from page scripts, and Lax still sends it on the redirect to the
        // Admin area below.
        Response.Cookies.Append("acting_tenant", tenant.Id.ToString(), new CookieOptions
        {
            IsEssential = true,
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Secure = Request.IsHttps
        });
        Response.Cookies.Append("acting_tenant_name", tenant.Name, new CookieOptions
        {
            IsEssential = true,
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Secure = Request.IsHttps
        });

        return RedirectToAction("Index", "Home", new { area = "Admin" });
    }

    /// <summary>Release impersonation.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult StopActing()
    {
        // Both cookies are removed together, so the tenant name is not left behind without its Id.
        Response.Cookies.Delete("acting_tenant");
        Response.Cookies.Delete("acting_tenant_name");
        return RedirectToAction(nameof(Index));
    }
}
