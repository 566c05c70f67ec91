/*
 * Provides the tenant admin's article management: listing, creating, editing and deleting articles
 * through CatalogService. Create and edit posts first run an optional image upload through
 * ProcessImageAsync, so any image error joins the other form errors in ModelState. Whenever a form
 * is shown again, PopulateCategoriesAsync rebuilds the category choices. Successful writes store a
 * TempData message and redirect to Index. The tenant check of AdminBaseController runs before
 * every action.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>
/// Article management. Articles reference a category and carry an optional image.
/// </summary>
public class ArticlesController(CatalogService catalog) : AdminBaseController
{
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // The view only needs to know whether at least one active category exists, so the flag is
        // true as soon as the count is above zero.
        ViewBag.HasCategories = (await catalog.GetActiveCategoriesAsync()).Count > 0;
        var articles = await catalog.GetArticlesAsync();
        return View(articles);
    }

    [HttpGet]
    public async Task<IActionResult> Create()
    {
        // With no active category, a new article would have no category to pick, so the user is
        // sent to the category list with an error message instead.
        if ((await catalog.GetActiveCategoriesAsync()).Count == 0)
        {
            TempData["Error"] = "Bitte zuerst eine aktive Kategorie erfassen, bevor Artikel angelegt werden.";
            return RedirectToAction(nameof(CategoriesController.Index), "Categories");
        }
        var model = new ArticleFormViewModel();
        await PopulateCategoriesAsync(model);
        return View(model);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(ArticleFormViewModel model, IFormFile? image)
    {
        // The image is processed before the ModelState check so that an image error and field
        // errors are shown together; posting no file gives three nulls and no error.
        var (imageBytes, imageContentType, imageError) = await ProcessImageAsync(image);
        if (imageError is not null)
            ModelState.AddModelError(string.Empty, imageError);

        if (!ModelState.IsValid)
        {
            // The category choices are rebuilt before the view is rendered again, because the view
            // needs them each time.
            await PopulateCategoriesAsync(model);
            return View(model);
        }

        // The null-forgiving Value relies on a valid ModelState having a category; a null
        // CategoryId here would throw.
        await catalog.CreateArticleAsync(model.CategoryId!.Value, model.Name, model.Description,
            model.IsActive, model.AdultsOnly, imageBytes, imageContentType);
        TempData["Success"] = "Artikel angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var article = await catalog.GetArticleAsync(id);
        if (article is null) return NotFound();

        var model = new ArticleFormViewModel
        {
            Id = article.Id,
            CategoryId = article.CategoryId,
            Name = article.Name,
            Description = article.Description,
            IsActive = article.IsActive,
            AdultsOnly = article.AdultsOnly,
            HasImage = article.HasImage,
            ImageVersion = article.ImageVersion
        };
        await PopulateCategoriesAsync(model);
        return View(model);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, ArticleFormViewModel model, IFormFile? image)
    {
        // The route id overrides any posted Id, so a redisplayed form and the update both use the
        // article from the URL.
        model.Id = id;
        var (imageBytes, imageContentType, imageError) = await ProcessImageAsync(image);
        if (imageError is not null)
            ModelState.AddModelError(string.Empty, imageError);

        if (!ModelState.IsValid)
        {
            // Keep the existing image state visible even though the user submitted
            // the form without (re-)selecting the file input.
            var existing = await catalog.GetArticleAsync(id);
            // If the article no longer exists, the form falls back to no image and an empty
            // version.
            model.HasImage = existing?.HasImage ?? false;
            model.ImageVersion = existing?.ImageVersion ?? Guid.Empty;
            await PopulateCategoriesAsync(model);
            return View(model);
        }

        // A null imageBytes means no new upload; RemoveImage is passed on unchanged for the
        // service to act on.
        await catalog.UpdateArticleAsync(id, model.CategoryId!.Value, model.Name, model.Description,
            model.IsActive, model.AdultsOnly, imageBytes, imageContentType, model.RemoveImage);
        TempData["Success"] = "Artikel aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await catalog.DeleteArticleAsync(id);
        this.Report(result, "Artikel gelöscht.");
        return RedirectToAction(nameof(Index));
    }

    // Uploads above this size are rejected to keep memory bounded.
    private const long MaxImageBytes = 5 * 1024 * 1024; // 5 MB

    // Bounds the stored image is prepared to.
    private const long MaxStoredImageBytes = 150 * 1024; // ~150 KB target
    /// <summary>
    /// Passed with MaxStoredImageBytes to UploadedImage.Prepare as the limits the stored image is
    /// prepared to.
    /// </summary>
    private const int MaxStoredImageDim = 512;

    private static async Task<(byte[]? Bytes, string? ContentType, string? Error)> ProcessImageAsync(IFormFile? file)
    {
        // A missing or empty file is not an error, so create and update go ahead without a new
        // image.
        if (file is null || file.Length == 0) return (null, null, null);

        // The declared length is checked before the file is buffered, so an upload over 5,242,880
        // bytes is never copied into memory.
        if (file.Length > MaxImageBytes)
            return (null, null, "Das Bild darf höchstens 5 MB gross sein.");

        await using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        try
        {
            // Any exception from Prepare becomes a user-facing error instead of failing the
            // request; the returned content type, not the uploaded one, is what gets stored.
            var (stored, contentType) = UploadedImage.Prepare(
                ms.ToArray(), file.ContentType, MaxStoredImageBytes, MaxStoredImageDim);
            return (stored, contentType, null);
        }
        catch
        {
            return (null, null, "Die Datei konnte nicht als Bild verarbeitet werden. Bitte ein gültiges Bild (PNG/JPEG) verwenden.");
        }
    }

    /// <summary>
    /// Loads the category choices for the article form. Active categories are
    /// offered; an inactive one is added only when it is the category the
    /// article already references.
    /// </summary>
    private async Task PopulateCategoriesAsync(ArticleFormViewModel model)
    {
        var categories = await catalog.GetActiveCategoriesAsync();

        // Keep a (possibly inactive) selected category selectable so the article
        // does not silently change category when saved.
        if (model.CategoryId is { } sel && categories.All(c => c.Id != sel))
        {
            // If the selected category no longer exists, nothing is inserted and the select list
            // has no preselected entry.
            var selected = await catalog.GetCategoryAsync(sel);
            if (selected is not null) categories.Insert(0, selected);
        }

        // Uses Id as the option value and Name as its text, and preselects model.CategoryId.
        model.Categories = new SelectList(categories, nameof(Category.Id), nameof(Category.Name), model.CategoryId);
    }
}
