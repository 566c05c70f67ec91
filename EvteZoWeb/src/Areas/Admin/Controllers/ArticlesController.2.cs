/*
 * Admin pages for catalog articles, each tied to a category and optionally carrying an image. The
 * Create and Edit posts first pass the optional upload through ProcessImageAsync, which caps the
 * raw size, prepares the stored image with UploadedImage.Prepare and turns failures into a model
 * error. Invalid forms are shown again after PopulateCategoriesAsync refills the category list.
 * Articles cannot be created until at least one active category exists, and outcomes reach the
 * next page as TempData messages.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class ArticlesController : AdminBaseController
{
    /// <summary>
    /// Raw upload limit of 5 MiB (5,242,880 bytes), checked before the file is read into memory.
    /// </summary>
    private const long MaxImageBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Byte and pixel limits handed to UploadedImage.Prepare for the stored image: 150 KiB (153,600
    /// bytes) and 512.
    /// </summary>
    private const long MaxStoredImageBytes = 150L * 1024;
    private const int MaxStoredImageDim = 512;

    private readonly CatalogService _catalog;

    public ArticlesController(CatalogService catalog)
    {
        _catalog = catalog;
    }

    public async Task<IActionResult> Index()
    {
        // Tells the view whether creating articles is possible, matching the redirect in Create.
        ViewBag.HasCategories = (await _catalog.GetActiveCategoriesAsync()).Count > 0;
        var articles = await _catalog.GetArticlesAsync();
        return View(articles);
    }

    [HttpGet]
    public async Task<IActionResult> Create()
    {
        var categories = await _catalog.GetActiveCategoriesAsync();
        // With no active category the form would offer nothing to choose, so the user is sent to
        // the category list instead.
        if (categories.Count == 0)
        {
            TempData["Error"] = "Bitte zuerst eine aktive Kategorie erfassen, bevor Artikel angelegt werden.";
            return RedirectToAction("Index", "Categories");
        }

        var model = new ArticleFormViewModel();
        await PopulateCategoriesAsync(model);
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(ArticleFormViewModel model, IFormFile? image)
    {
        // The image is processed before the validity check so that an image error is shown
        // together with any field errors.
        var (imageBytes, imageContentType, error) = await ProcessImageAsync(image);
        if (error is not null) ModelState.AddModelError(string.Empty, error);

        if (!ModelState.IsValid)
        {
            await PopulateCategoriesAsync(model);
            return View(model);
        }

        // imageBytes and imageContentType are null when no file was uploaded.
        await _catalog.CreateArticleAsync(
            model.CategoryId!.Value, model.Name, model.Description, model.IsActive, model.AdultsOnly, imageBytes, imageContentType);
        TempData["Success"] = "Artikel angelegt.";
        return RedirectToAction(nameof(Index));
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var article = await _catalog.GetArticleAsync(id);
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

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, ArticleFormViewModel model, IFormFile? image)
    {
        // The route id overrides any posted Id, so a redisplayed form keeps pointing at the routed
        // article.
        model.Id = id;
        var (imageBytes, imageContentType, error) = await ProcessImageAsync(image);
        if (error is not null) ModelState.AddModelError(string.Empty, error);

        if (!ModelState.IsValid)
        {
            // HasImage and ImageVersion are not taken from the post, so they are reloaded; if the
            // article is gone they fall back to false and Guid.Empty.
            var existing = await _catalog.GetArticleAsync(id);
            model.HasImage = existing?.HasImage == true;
            model.ImageVersion = existing?.ImageVersion ?? Guid.Empty;
            await PopulateCategoriesAsync(model);
            return View(model);
        }

        await _catalog.UpdateArticleAsync(
            id,
            model.CategoryId!.Value,
            model.Name,
            model.Description,
            model.IsActive,
            model.AdultsOnly,
            imageBytes,
            imageContentType,
            model.RemoveImage);
        TempData["Success"] = "Artikel aktualisiert.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _catalog.DeleteArticleAsync(id);
        this.Report(result, "Artikel gelöscht.");
        return RedirectToAction(nameof(Index));
    }

    private static async Task<(byte[]? Bytes, string? ContentType, string? Error)> ProcessImageAsync(IFormFile? file)
    {
        // A missing or empty file means no new image rather than an error, so all three parts are
        // null.
        if (file is null || file.Length == 0) return (null, null, null);
        if (file.Length > MaxImageBytes)
            return (null, null, "Das Bild darf höchstens 5 MB gross sein.");

        // The whole upload, at most 5 MiB after the check above, is buffered in memory.
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        try
        {
            // Prepare receives the uploaded bytes, the declared content type and both limits, and
            // returns the bytes and content type to store.
            var (bytes, contentType) = UploadedImage.Prepare(
                ms.ToArray(), file.ContentType, MaxStoredImageBytes, MaxStoredImageDim);
            return (bytes, contentType, null);
        }
        catch
        {
            // Any exception from Prepare is treated as an unreadable image and becomes a form
            // error instead of a failed request.
            return (null, null, "Die Datei konnte nicht als Bild verarbeitet werden. Bitte ein gültiges Bild (PNG/JPEG) verwenden.");
        }
    }

    private async Task PopulateCategoriesAsync(ArticleFormViewModel model)
    {
        var categories = await _catalog.GetActiveCategoriesAsync();
        // All returns true on an empty list, so when no category is active any selected category
        // is looked up on its own; a null CategoryId skips the lookup.
        if (model.CategoryId is { } selected && categories.All(c => c.Id != selected))
        {
            // Editing an article whose category was deactivated: keep it selectable.
            var current = await _catalog.GetCategoryAsync(selected);
            // A category that no longer exists is left out, so the select offers only the active
            // ones.
            if (current is not null) categories.Insert(0, current);
        }

        // Id becomes the option value and Name the text, and the model's CategoryId is
        // preselected; null preselects nothing.
        model.Categories = new SelectList(categories, "Id", "Name", model.CategoryId);
    }
}
