/*
 * Manages the tenant's categories: listing, creating, editing, reordering and deleting, each by
 * calling CatalogService. Invalid posts show the form again without calling the service.
 * Successful writes redirect to Index and leave a TempData message, either set directly or through
 * Report.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Category management for the tenant's menu catalogue.</summary>
public class CategoriesController(CatalogService catalog) : AdminBaseController
{
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var categories = await catalog.GetCategoriesAsync();
        return View(categories);
    }

    [HttpGet]
    public IActionResult Create() => View(new CategoryFormViewModel());

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CategoryFormViewModel model)
    {
        // On invalid input the posted model is shown again and nothing is saved.
        if (!ModelState.IsValid) return View(model);

        await catalog.CreateCategoryAsync(model.Name, model.IsActive);
        TempData["Success"] = "Kategorie angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var category = await catalog.GetCategoryAsync(id);
        // An unknown id gives 404 instead of an empty form.
        if (category is null) return NotFound();

        return View(new CategoryFormViewModel { Id = category.Id, Name = category.Name, IsActive = category.IsActive });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, CategoryFormViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // The id from the route is copied into the model so the redisplayed form still refers
            // to the category being edited.
            model.Id = id;
            return View(model);
        }

        await catalog.UpdateCategoryAsync(id, model.Name, model.IsActive);
        TempData["Success"] = "Kategorie aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Moves the category up or down in the sort order.</summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, bool up)
    {
        // Sets no message; what happens when the category is already first or last is up to the
        // service.
        await catalog.MoveCategoryAsync(id, up);
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        // Unlike create and edit, delete returns a result that Report turns into the message.
        var result = await catalog.DeleteCategoryAsync(id);
        this.Report(result, "Kategorie gelöscht.");
        return RedirectToAction(nameof(Index));
    }
}
