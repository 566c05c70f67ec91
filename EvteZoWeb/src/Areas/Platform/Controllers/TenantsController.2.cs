/*
 * Lets platform super-admins manage tenants: list them, create one with an initial admin, edit one
 * and switch it active or inactive. Create and edit follow post-redirect-get, showing service
 * errors on the form and a success message after the redirect. Administer stores the chosen tenant
 * in two cookies and opens the Admin area, and StopActing deletes those cookies again.
 */
using EvteZo.Bll.Services;
using EvteZo.Common;
using EvteZo.Dal.Entities;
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
    public IActionResult Create()
    {
        return View(new CreateTenantViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateTenantViewModel model)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        var result = await _tenantService.CreateTenantWithAdminAsync(
            model.Name, model.Slug, model.InfoEmail,
            model.AdminEmail, model.AdminPassword, model.AdminDisplayName);

        // Service errors go under the empty key, so they appear as form-level messages rather than
        // against a field.
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error);
            }

            return View(model);
        }

        // TempData survives the redirect, so the success message appears on the list page.
        TempData["Success"] = $"Verein '{model.Name}' wurde mit Admin '{model.AdminEmail}' angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var tenant = await _tenantService.GetByIdAsync(id);
        if (tenant is null)
        {
            return NotFound();
        }

        // Copies only the editable fields into the form model.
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
        {
            return View(model);
        }

        var result = await _tenantService.UpdateTenantAsync(model.Id, model.Name, model.Slug, model.InfoEmail);
        if (!result.Succeeded)
        {
            foreach (var error in result.Errors)
            {
                ModelState.AddModelError(string.Empty, error);
            }

            return View(model);
        }

        TempData["Success"] = $"Verein '{model.Name}' wurde aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleActive(Guid id, bool isActive)
    {
        // Passes the posted target state on to the service.
        await _tenantService.SetActiveAsync(id, isActive);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Administer(Guid id)
    {
        var tenant = await _tenantService.GetByIdAsync(id);
        if (tenant is null)
        {
            return NotFound();
        }

        // HttpOnly hides the cookies from page scripts, and Lax still sends them on top-level
        // navigations from other sites. Secure is set only on HTTPS requests, and IsEssential lets
        // the cookies be set without consent. With no expiry, they last for the browser session.
        var cookieOpts = new CookieOptions
        {
            IsEssential = true,
            HttpOnly = true,
            SameSite = SameSiteMode.Lax,
            Secure = Request.IsHttps
        };

        // Stores the tenant id and display name, and only after the tenant was found; an unknown
        // id returns 404 before any cookie is written.
        Response.Cookies.Append("acting_tenant", tenant.Id.ToString(), cookieOpts);
        Response.Cookies.Append("acting_tenant_name", tenant.Name, cookieOpts);

        return RedirectToAction("Index", "Home", new { area = "Admin" });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public IActionResult StopActing()
    {
        // Deletes both cookies, which ends acting for the tenant, and returns to the tenant list.
        Response.Cookies.Delete("acting_tenant");
        Response.Cookies.Delete("acting_tenant_name");
        return RedirectToAction(nameof(Index));
    }
}
