/*
 * Create, edit, list and delete for SMTP provider help links, each made of a label and a URL, all
 * done through SmtpProviderLinkService. Create and Edit first check ModelState and then the
 * service result. When the result is not Succeeded, its error texts go back into the form. On
 * success a TempData message is set and the action redirects to Index.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Platform.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Platform.Controllers;

[Area("Platform")]
[Authorize(Roles = "SuperAdmin")]
public class SmtpLinksController : Controller
{
    private readonly SmtpProviderLinkService _linkService;

    public SmtpLinksController(SmtpProviderLinkService linkService)
    {
        _linkService = linkService;
    }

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
        if (!ModelState.IsValid) return View(model);

        var result = await _linkService.CreateAsync(model.Label, model.Url);
        if (!result.Succeeded)
        {
            // The errors are added under an empty key, so they count as model-level errors and are
            // not tied to a single field.
            foreach (var e in result.Errors)
                ModelState.AddModelError(string.Empty, e);
            return View(model);
        }

        TempData["Success"] = "Hilfe-Link wurde hinzugefügt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var link = await _linkService.GetByIdAsync(id);
        // An unknown id gives a 404 instead of an empty edit form.
        if (link == null) return NotFound();
        return View(new SmtpProviderLinkViewModel { Id = link.Id, Label = link.Label, Url = link.Url });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(SmtpProviderLinkViewModel model)
    {
        if (!ModelState.IsValid) return View(model);

        // The link to change is found by the Id posted with the form.
        var result = await _linkService.UpdateAsync(model.Id, model.Label, model.Url);
        if (!result.Succeeded)
        {
            foreach (var e in result.Errors)
                ModelState.AddModelError(string.Empty, e);
            return View(model);
        }

        TempData["Success"] = "Hilfe-Link wurde aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        // The success message is set once DeleteAsync returns. No result is read from it.
        await _linkService.DeleteAsync(id);
        TempData["Success"] = "Hilfe-Link wurde gelöscht.";
        return RedirectToAction(nameof(Index));
    }
}
