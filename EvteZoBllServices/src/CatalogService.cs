using Microsoft.EntityFrameworkCore;
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;

namespace EvteZo.Bll.Services;

/// <summary>
/// Verwaltung der Menükarten-Stammdaten: Kategorien (z. B. Pizza, Salate) mit
/// Sortierung/Aktiv-Flag und Artikel (Menükarteneinträge) samt optionalem Bild.
/// </summary>
public class CatalogService
{
    private readonly ApplicationDbContext _db;

    public CatalogService(ApplicationDbContext db)
    {
        _db = db;
    }

    // ---------------------------------------------------------------- Kategorien

    /// <summary>Alle Kategorien in Anzeige-Reihenfolge (Admin-Übersicht).</summary>
    public async Task<List<Category>> GetCategoriesAsync() =>
        await _db.Categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();

    /// <summary>Nur aktive, sortierte Kategorien (für Auswahllisten).</summary>
    public async Task<List<Category>> GetActiveCategoriesAsync() =>
        await _db.Categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();

    /// <summary>Anzahl der Kategorien.</summary>
    public Task<int> CountCategoriesAsync() => _db.Categories.CountAsync();
    /// <summary>Anzahl der Artikel.</summary>
    public Task<int> CountArticlesAsync() => _db.Articles.CountAsync();

    public async Task<Category?> GetCategoryAsync(Guid id) =>
        await _db.Categories.FirstOrDefaultAsync(c => c.Id == id);

    /// <summary>Legt eine Kategorie mit der nächsten freien Sortierposition an.</summary>
    public async Task<Category> CreateCategoryAsync(string name, bool isActive)
    {
        // The cast to int? makes MaxAsync return null on an empty table instead of throwing, so
        // the first category gets 1. If the highest SortOrder is 3, the new one gets 4.
        var nextOrder = (await _db.Categories.MaxAsync(c => (int?)c.SortOrder) ?? 0) + 1;
        var category = new Category { Name = name.Trim(), SortOrder = nextOrder, IsActive = isActive };
        _db.Categories.Add(category);
        await _db.SaveChangesAsync();
        return category;
    }

    /// <summary>Benennt eine Kategorie um und setzt das Aktiv-Flag.</summary>
    public async Task UpdateCategoryAsync(Guid id, string name, bool isActive)
    {
        // An unknown id is ignored silently, with no error returned.
        var category = await GetCategoryAsync(id);
        if (category == null) return;
        category.Name = name.Trim();
        category.IsActive = isActive;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Verschiebt eine Kategorie in der Reihenfolge nach oben (<paramref name="up"/>) oder unten
    /// und renummeriert die Sortierpositionen lückenlos neu.
    /// </summary>
    public async Task MoveCategoryAsync(Guid id, bool up)
    {
        // The categories are loaded tracked and in display order (SortOrder, then Name), so the
        // SortOrder values set below are persisted by SaveChangesAsync.
        var categories = await GetCategoriesAsync();
        var index = categories.FindIndex(c => c.Id == id);
        if (index < 0) return;

        var targetIndex = up ? index - 1 : index + 1;
        // Moving the first entry up or the last entry down does nothing.
        if (targetIndex < 0 || targetIndex >= categories.Count) return;
        (categories[index], categories[targetIndex]) = (categories[targetIndex], categories[index]);

        // Renumbering the whole list closes gaps and ties. Positions 1, 3, 3, 7 become 1, 2, 3, 4
        // after the swap.
        for (var i = 0; i < categories.Count; i++)
            categories[i].SortOrder = i + 1;

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Löscht eine Kategorie. Scheitert mit Fehlermeldung, solange noch Artikel in der Kategorie
    /// hängen oder sie noch einer Station zugewiesen ist.
    /// </summary>
    public async Task<ServiceResult> DeleteCategoryAsync(Guid id)
    {
        var category = await GetCategoryAsync(id);
        // A category that does not exist counts as already deleted, so repeated deletes succeed.
        if (category == null) return ServiceResult.Success();

        // The article check runs before the station check, so only the first blocking reason is
        // reported. Nothing is removed while either reference exists.
        if (await _db.Articles.AnyAsync(a => a.CategoryId == id))
            return ServiceResult.Fail("Die Kategorie enthält noch Artikel und kann nicht gelöscht werden. " +
                                      "Bitte zuerst die Artikel löschen oder einer anderen Kategorie zuordnen.");

        if (await _db.StationCategories.AnyAsync(sc => sc.CategoryId == id))
            return ServiceResult.Fail("Die Kategorie ist noch einer Station zugewiesen und kann nicht gelöscht werden. " +
                                      "Bitte zuerst die Zuweisung in den Stationen entfernen.");

        _db.Categories.Remove(category);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    // ---------------------------------------------------------------- Artikel

    /// <summary>Alle Artikel samt Kategorie, sortiert nach Kategorie und Artikelname (ohne das Bild-BLOB).</summary>
    public async Task<List<Article>> GetArticlesAsync() =>
        await _db.Articles.AsNoTracking().Include(a => a.Category)
            .OrderBy(a => a.Category.Name).ThenBy(a => a.Name).ToListAsync();

    public async Task<Article?> GetArticleAsync(Guid id) =>
        await _db.Articles.FirstOrDefaultAsync(a => a.Id == id);

    /// <summary>Legt einen Artikel an; ein Bild wird optional gleich gesetzt.</summary>
    public async Task<Article> CreateArticleAsync(Guid categoryId, string name, string? description,
        bool isActive, bool adultsOnly, byte[]? imageData, string? contentType)
    {
        var article = new Article
        {
            CategoryId = categoryId,
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            IsActive = isActive,
            AdultsOnly = adultsOnly,
        };
        _db.Articles.Add(article);
        // zuerst speichern, damit FK/Id später bei der Bild-Anlage sicher existieren
        await _db.SaveChangesAsync();
        // This also runs when no image is given, because SetImageAsync then performs the only
        // save.
        await SetImageAsync(article, imageData, contentType);
        return article;
    }

    /// <summary>
    /// Aktualisiert Artikel-Grunddaten. Bild-Steuerung: gesetztes <paramref name="removeImage"/> entfernt das Bild,
    /// ein mitgegebenes <paramref name="imageData"/> ersetzt es, sonst bleibt das bestehende Bild bestehen.
    /// </summary>
    public async Task UpdateArticleAsync(Guid id, Guid categoryId, string name, string? description,
        bool isActive, bool adultsOnly, byte[]? imageData, string? contentType, bool removeImage)
    {
        // The image is included so that removeImage can delete the ArticleImage row without
        // another query.
        var article = await _db.Articles.Include(a => a.Image).FirstOrDefaultAsync(a => a.Id == id);
        if (article == null) return;

        article.CategoryId = categoryId;
        article.Name = name.Trim();
        article.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        article.IsActive = isActive;
        article.AdultsOnly = adultsOnly;

        if (removeImage)
        {
            if (article.Image != null) _db.ArticleImages.Remove(article.Image);
            article.HasImage = false;
            // Guid.Empty marks the "no image" state. A new Guid is issued on every upload.
            article.ImageVersion = Guid.Empty;
            await _db.SaveChangesAsync();
        }
        else
        {
            // With null or empty imageData this only saves the base data, and the existing image
            // stays unchanged.
            await SetImageAsync(article, imageData, contentType);
        }
    }

    /// <summary>
    /// Setzt/aktualisiert das Artikel-Bild (Upsert Article_Image) und hebt HasImage/ImageVersion des Artikels.
    /// Kein Bild (leer) → es wird nur gespeichert, bestehendes Bild bleibt unverändert.
    /// </summary>
    private async Task SetImageAsync(Article article, byte[]? imageData, string? contentType)
    {
        if (imageData == null || imageData.Length == 0)
        {
            await _db.SaveChangesAsync();
            return;
        }
        // This is an upsert keyed on ArticleId, so an article keeps at most one image row through
        // this path.
        var existing = await _db.ArticleImages.FirstOrDefaultAsync(ai => ai.ArticleId == article.Id);
        if (existing == null)
            _db.ArticleImages.Add(new ArticleImage
            {
                ArticleId = article.Id, TenantId = article.TenantId, Data = imageData, ContentType = contentType ?? "image/jpeg"
            });
        else
        {
            existing.Data = imageData;
            existing.ContentType = contentType ?? "image/jpeg";
        }
        article.HasImage = true;
        // Each upload gets a fresh version, even when the bytes are identical, so anything
        // comparing ImageVersion sees a change.
        article.ImageVersion = Guid.NewGuid();
        await _db.SaveChangesAsync();
    }

    /// <summary>Liefert das Artikel-Bild (ohne Query-Filter).</summary>
    public async Task<ArticleImage?> GetArticleImageAsync(Guid articleId) =>
        await _db.ArticleImages.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(ai => ai.ArticleId == articleId);

    /// <summary>
    /// Löscht einen Artikel. Scheitert mit Fehlermeldung, solange der Artikel noch einer Menükarte
    /// (EventArticle) zugeordnet ist.
    /// </summary>
    public async Task<ServiceResult> DeleteArticleAsync(Guid id)
    {
        var article = await GetArticleAsync(id);
        // A missing article counts as success, the same as for categories.
        if (article == null) return ServiceResult.Success();

        // Only EventArticle references block the delete. Setting the article inactive is the
        // alternative offered in the message.
        if (await _db.EventArticles.AnyAsync(ea => ea.ArticleId == id))
            return ServiceResult.Fail("Der Artikel ist einer oder mehreren Menükarten zugeordnet und kann nicht gelöscht werden. " +
                                      "Bitte zuerst aus den Menükarten entfernen oder den Artikel auf inaktiv setzen.");

        _db.Articles.Remove(article);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
