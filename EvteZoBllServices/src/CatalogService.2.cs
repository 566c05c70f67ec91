/*
 * Reads and writes categories and articles through the injected ApplicationDbContext, and each
 * change is saved right away with SaveChangesAsync. Categories keep a SortOrder: new ones are
 * appended at the end, and MoveCategoryAsync renumbers them. Deleting a category or article is
 * refused with a ServiceResult.Fail message while other rows still point to it. Article images are
 * stored in separate ArticleImage rows, and SetImageAsync or the removal branch of
 * UpdateArticleAsync keeps the article's HasImage and ImageVersion in step with those rows.
 */
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using EvteZo.Common;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public class CatalogService
{
    private readonly ApplicationDbContext _db;

    public CatalogService(ApplicationDbContext db) => _db = db;

    /// <summary>
    /// Categories with the same SortOrder are sorted by name, and MoveCategoryAsync uses this exact
    /// order as the positions it renumbers.
    /// </summary>
    public async Task<List<Category>> GetCategoriesAsync() =>
        await _db.Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();

    /// <summary>Nur aktive Kategorien — für öffentliche Anzeige.</summary>
    public async Task<List<Category>> GetActiveCategoriesAsync() =>
        await _db.Categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();

    public Task<int> CountCategoriesAsync() => _db.Categories.CountAsync();

    public Task<int> CountArticlesAsync() => _db.Articles.CountAsync();

    public async Task<Category?> GetCategoryAsync(Guid id) =>
        await _db.Categories.FirstOrDefaultAsync(c => c.Id == id);

    public async Task<Category> CreateCategoryAsync(string name, bool isActive)
    {
        // The cast to int? makes Max return null on an empty table instead of failing, so the
        // first category gets SortOrder 1. If the existing orders are 1, 2 and 3, the new one gets
        // 4.
        var maxSort = await _db.Categories.MaxAsync(c => (int?)c.SortOrder) ?? 0;
        var category = new Category { Name = name.Trim(), SortOrder = maxSort + 1, IsActive = isActive };
        _db.Categories.Add(category);
        await _db.SaveChangesAsync();
        return category;
    }

    public async Task UpdateCategoryAsync(Guid id, string name, bool isActive)
    {
        var c = await GetCategoryAsync(id);
        // An unknown id is ignored without error.
        if (c is null) return;
        c.Name = name.Trim();
        c.IsActive = isActive;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Loads every category as tracked entities, swaps the target with its neighbour, then rewrites
    /// all SortOrder values as 1..n, which also closes gaps and duplicates. For example, with A=1,
    /// B=2, C=5, moving C up gives A, C, B, numbered 1, 2, 3.
    /// </summary>
    public async Task MoveCategoryAsync(Guid id, bool up)
    {
        var list = await GetCategoriesAsync();
        var idx = list.FindIndex(c => c.Id == id);
        if (idx < 0) return;
        var swap = up ? idx - 1 : idx + 1;
        // Moving the first category up or the last one down changes nothing.
        if (swap < 0 || swap >= list.Count) return;
        (list[idx], list[swap]) = (list[swap], list[idx]);
        for (var i = 0; i < list.Count; i++) list[i].SortOrder = i + 1;
        await _db.SaveChangesAsync();
    }

    public async Task<ServiceResult> DeleteCategoryAsync(Guid id)
    {
        var category = await GetCategoryAsync(id);
        // Deleting a category that does not exist counts as success.
        if (category is null) return ServiceResult.Success();

        // Articles are checked before station assignments, so only the first blocking reason is
        // reported.
        if (await _db.Articles.AnyAsync(a => a.CategoryId == id))
            return ServiceResult.Fail(
                "Die Kategorie enthält noch Artikel und kann nicht gelöscht werden. " +
                "Bitte zuerst die Artikel löschen oder einer anderen Kategorie zuordnen.");

        if (await _db.StationCategories.AnyAsync(sc => sc.CategoryId == id))
            return ServiceResult.Fail(
                "Die Kategorie ist noch einer Station zugewiesen und kann nicht gelöscht werden. " +
                "Bitte zuerst die Zuweisung in den Stationen entfernen.");

        _db.Categories.Remove(category);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    // ── Artikel ──
    public async Task<List<Article>> GetArticlesAsync() =>
        await _db.Articles.AsNoTracking().Include(a => a.Category)
            .OrderBy(a => a.Category.Name).ThenBy(a => a.Name).ToListAsync();

    public async Task<Article?> GetArticleAsync(Guid id) =>
        await _db.Articles.FirstOrDefaultAsync(a => a.Id == id);

    public async Task<Article> CreateArticleAsync(
        Guid categoryId, string name, string? description, bool isActive, bool adultsOnly,
        byte[]? imageData, string? contentType)
    {
        // A blank description is stored as null. The article is saved before SetImageAsync runs,
        // which looks up ArticleImages by article.Id and then saves again.
        var article = new Article
        {
            CategoryId = categoryId, Name = name.Trim(), Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            IsActive = isActive, AdultsOnly = adultsOnly
        };
        _db.Articles.Add(article);
        await _db.SaveChangesAsync();
        await SetImageAsync(article, imageData, contentType);
        return article;
    }

    public async Task UpdateArticleAsync(
        Guid id, Guid categoryId, string name, string? description, bool isActive, bool adultsOnly,
        byte[]? imageData, string? contentType, bool removeImage)
    {
        // The image is loaded with the article so the removal branch can delete its row.
        var article = await _db.Articles.Include(a => a.Image).FirstOrDefaultAsync(a => a.Id == id);
        if (article is null) return;
        article.CategoryId = categoryId;
        article.Name = name.Trim();
        article.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        article.IsActive = isActive;
        article.AdultsOnly = adultsOnly;

        // When removeImage is set, any imageData passed in the same call is ignored.
        if (removeImage)
        {
            if (article.Image is not null) _db.ArticleImages.Remove(article.Image);
            article.HasImage = false;
            // Guid.Empty here goes together with HasImage false.
            article.ImageVersion = Guid.Empty;
            await _db.SaveChangesAsync();
        }
        else
        {
            // Without new image data, SetImageAsync only saves the field changes made above.
            await SetImageAsync(article, imageData, contentType);
        }
    }

    private async Task SetImageAsync(Article article, byte[]? imageData, string? contentType)
    {
        // Null or empty data is not treated as an image: pending changes are saved, and HasImage
        // and the existing image stay as they are.
        if (imageData is null || imageData.Length == 0) { await _db.SaveChangesAsync(); return; }
        // An existing image row is overwritten in place; otherwise a new row is added with the
        // article's TenantId. Content type falls back to image/jpeg in both cases.
        var existing = await _db.ArticleImages.FirstOrDefaultAsync(ai => ai.ArticleId == article.Id);
        if (existing is null)
            _db.ArticleImages.Add(new ArticleImage
            {
                ArticleId = article.Id, TenantId = article.TenantId,
                Data = imageData, ContentType = contentType ?? "image/jpeg"
            });
        else { existing.Data = imageData; existing.ContentType = contentType ?? "image/jpeg"; }
        article.HasImage = true;
        // Each stored upload gets a new ImageVersion value.
        article.ImageVersion = Guid.NewGuid();
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// IgnoreQueryFilters bypasses any global filters on ArticleImages, so the lookup matches on
    /// the article id alone, and it runs without tracking.
    /// </summary>
    public async Task<ArticleImage?> GetArticleImageAsync(Guid articleId) =>
        await _db.ArticleImages.AsNoTracking().IgnoreQueryFilters()
            .FirstOrDefaultAsync(ai => ai.ArticleId == articleId);

    public async Task<ServiceResult> DeleteArticleAsync(Guid id)
    {
        var article = await GetArticleAsync(id);
        if (article is null) return ServiceResult.Success();

        // An article linked through EventArticles cannot be deleted.
        if (await _db.EventArticles.AnyAsync(ea => ea.ArticleId == id))
            return ServiceResult.Fail(
                "Der Artikel ist einer oder mehreren Menükarten zugeordnet und kann nicht gelöscht werden. " +
                "Bitte zuerst aus den Menükarten entfernen oder den Artikel auf inaktiv setzen.");

        _db.Articles.Remove(article);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
