/*
 * Admin pages to list, create, edit, reorder and delete catalog categories, with each action
 * delegating to CatalogService. Successful writes redirect back to the list with a TempData
 * message, while invalid forms are shown again unchanged.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class CategoriesController : AdminBaseController
{
    private readonly CatalogService _catalog;

    public CategoriesController(CatalogService catalog)
    {
        _catalog = catalog;
    }

    public async Task<IActionResult> Index()
    {
        var categories = await _catalog.GetCategoriesAsync();
        return View(categories);
    }

    [HttpGet]
    public IActionResult Create()
    {
        return View(new CategoryFormViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CategoryFormViewModel model)
    {
        // Invalid input returns the form with its errors and writes nothing.
        if (!ModelState.IsValid) return View(model);
        await _catalog.CreateCategoryAsync(model.Name, model.IsActive);
        TempData["Success"] = "Kategorie angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var category = await _catalog.GetCategoryAsync(id);
        if (category is null) return NotFound();

        return View(new CategoryFormViewModel { Id = category.Id, Name = category.Name, IsActive = category.IsActive });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, CategoryFormViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The route id is copied back so that the redisplayed form still edits the same
            // category.
            model.Id = id;
            return View(model);
        }

        await _catalog.UpdateCategoryAsync(id, model.Name, model.IsActive);
        TempData["Success"] = "Kategorie aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, bool up)
    {
        // up chooses the direction of a single step in the category order; the list is shown again
        // without a message.
        await _catalog.MoveCategoryAsync(id, up);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _catalog.DeleteCategoryAsync(id);
        this.Report(result, "Kategorie gelöscht.");
        return RedirectToAction(nameof(Index));
    }
}
