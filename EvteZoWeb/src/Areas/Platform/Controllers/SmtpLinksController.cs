/*
 * Lets a SuperAdmin list, add, change and remove provider help links, with each action delegating
 * to SmtpProviderLinkService. Create and Edit share one pattern: an invalid form is redisplayed,
 * service errors are copied into ModelState and the form is shown again, and success stores a
 * message in TempData and redirects to Index so a reload does not repost. Delete redirects with
 * its success message once the service call returns.
 */
using EvteZo.Bll.Services;
using EvteZo.Bll;
using EvteZo.Web.Areas.Platform.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

/// <summary>
/// SuperAdmin pflegt die Hilfe-Links der E-Mail-Dienstleister (Standard-Links
/// default+free für System-SMTP und Vereins-SMTP gemeinsam).
/// </summary>
[Area("Platform")]
[Authorize(Roles = AppRoles.SuperAdmin)]
public class SmtpLinksController : Controller
{
    private readonly SmtpProviderLinkService _linkService;

    public SmtpLinksController(SmtpProviderLinkService linkService)
        => _linkService = linkService;

    public async Task<IActionResult> Index()
    {
        var links = await _linkService.GetAllAsync();
        return View(links);
    }

    [HttpGet]
    public IActionResult Create() => View(new SmtpProviderLinkViewModel());

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(SmtpProviderLinkViewModel model)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        var result = await _linkService.CreateAsync(model.Label, model.Url);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors)
            {
                // The empty key attaches each message to the whole model, so it shows in the
                // validation summary instead of beside a field.
                ModelState.AddModelError(string.Empty, e);
            }

            return View(model);
        }

        TempData["Success"] = "Hilfe-Link wurde hinzugefügt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var link = await _linkService.GetByIdAsync(id);
        if (link == null)
        {
            // An unknown id returns 404 instead of an empty form.
            return NotFound();
        }

        return View(new SmtpProviderLinkViewModel { Id = link.Id, Label = link.Label, Url = link.Url });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(SmtpProviderLinkViewModel model)
    {
        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // The id comes from the posted model, not from the route.
        var result = await _linkService.UpdateAsync(model.Id, model.Label, model.Url);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors)
            {
                ModelState.AddModelError(string.Empty, e);
            }

            return View(model);
        }

        TempData["Success"] = "Hilfe-Link wurde aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        await _linkService.DeleteAsync(id);
        TempData["Success"] = "Hilfe-Link wurde gelöscht.";
        return RedirectToAction(nameof(Index));
    }
}
