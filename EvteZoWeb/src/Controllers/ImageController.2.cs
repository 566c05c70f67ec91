using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Controllers;

/// <summary>
/// Liefert Artikelbilder aus der Datenbank aus (keine Dateien - Backup/Restore als Kernanforderung).
/// </summary>
[AllowAnonymous]
[Route("img")]
public class ImageController : Controller {
    private readonly CatalogService _catalog;

    public ImageController(CatalogService catalog) => _catalog = catalog;

    [HttpGet("{articleId:guid}")]
    public async Task<IActionResult> Article(Guid articleId, string? v) {
        var image = await _catalog.GetArticleImageAsync(articleId);
        if (image is null) {
            return NotFound();
        }

        // Die URL ist mit ?v=… (Zeit-Stempel) im Wortsinn gültig: bei neuem Bild ist die URL eine neue,
        // der Browser holt den neuen Stand - lange Cachezeiten ohne veraltete Anzeige.
        Response.Headers.CacheControl = string.IsNullOrEmpty(v)
            ? "public, max-age=3600"
            : "public, max-age=604800, immutable";
        return File(image.Data, image.ContentType);
    }
}

/// <summary>
/// Vereinslogo: aus der Datenbank ausgeliefert (Backup-Kernanforderung).
/// </summary>
[AllowAnonymous]
[Route("logo")]
public class LogoController : Controller {
    private readonly TenantService _tenants;

    public LogoController(TenantService tenants) => _tenants = tenants;

    /// <summary>Vereinslogo eines Mandanten.</summary>
    [HttpGet("{tenantId:guid}")]
    public async Task<IActionResult> Index(Guid tenantId, string? v) {
        var logo = await _tenants.GetLogoAsync(tenantId);
        if (logo is null) {
            return NotFound();
        }

        // Wie bei Artikelbildern: Zeit-Stempel-URL gilt im Wortsinn, lange Cachezeit, kein veraltetes Logo.
        Response.Headers.CacheControl = string.IsNullOrEmpty(v)
            ? "public, max-age=3600"
            : "public, max-age=604800, immutable";
        return File(logo.Data, logo.ContentType);
    }
}
