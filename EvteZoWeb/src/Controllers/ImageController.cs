using EvteZo.Bll.Services;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;

namespace EvteZo.Web.Controllers
{
    /// <summary>
    /// Liefert gespeicherte Artikelbilder aus der Datenbank (<c>~/img/{id}</c>), optional
    /// als kleine Vorschau; gecacht über den versionierten Query-String.
    /// </summary>
    [AllowAnonymous]
    [Route("img")]
    public class ImageController : Controller
    {
        /// <summary>Kleine Vorschau (Katalog-Grid, Event-Karten).</summary>
        public const string ThumbSize = "thumb";
        /// <summary>Maximale Kantenlänge der Vorschau in Pixeln.</summary>
        private const int ThumbMaxDim = 160;
        /// <summary>Maximale Größe der Vorschau in Bytes.</summary>
        private const long ThumbMaxBytes = 16 * 1024;
        /// <summary>
        /// Absolute expiry of 12 hours in server memory, separate from the one-week browser caching
        /// sent with a version.
        /// </summary>
        private static readonly TimeSpan ThumbLifetime = TimeSpan.FromHours(12);

        private readonly CatalogService _catalog;
        private readonly IMemoryCache _cache;

        public ImageController(CatalogService catalog, IMemoryCache cache)
        {
            _catalog = catalog;
            _cache = cache;
        }

        [HttpGet("{articleId:guid}")]
        public async Task<IActionResult> Article(Guid articleId, string? v, string? s)
        {
            // Die Vorschau wird samt Versions-Stempel gecacht; ein Treffer gilt nur,
            // wenn der Stempel zur angefragten Version passt.
            var thumb = string.Equals(s, ThumbSize, StringComparison.Ordinal);
            // One entry per article regardless of version. A newer v overwrites the old entry, and
            // a stale stamp never matches.
            var cacheKey = $"img-thumb:{articleId:N}";
            if (thumb
                && !string.IsNullOrEmpty(v)
                && _cache.TryGetValue(cacheKey, out Thumbnail? hit)
                && hit != null
                && hit.Version == v)
                return Serve(hit.Data, hit.ContentType, v);

            // Full-size images are never cached here and are read from the catalog on every
            // request.
            var image = await _catalog.GetArticleImageAsync(articleId);
            if (image == null) return NotFound();
            if (!thumb) return Serve(image.Data, image.ContentType, v);

            // Kleine Vorschau für die Übersicht ableiten.
            var (data, contentType) = UploadedImage.Prepare(image.Data, image.ContentType,
                maxBytes: ThumbMaxBytes, maxDim: ThumbMaxDim);
            // Ohne Stempel wird nichts zwischengespeichert.
            if (!string.IsNullOrEmpty(v))
                _cache.Set(cacheKey, new Thumbnail(v, data, contentType), ThumbLifetime);
            return Serve(data, contentType, v);
        }

        /// <summary>
        /// Eine abgeleitete Vorschau, markiert mit dem Stempel der Version, aus der sie entstand.
        /// </summary>
        private sealed record Thumbnail(string Version, byte[] Data, string ContentType);

        /// <summary>
        /// Mit <paramref name="v"/> unveränderlich cachen (1 Woche, immutable), ohne
        /// Versionsangabe 1 Stunde.
        /// </summary>
        private FileContentResult Serve(byte[] data, string contentType, string? v)
        {
            // 604800 s is 7 days and 3600 s is one hour. immutable is sent only with v, since an
            // unversioned URL may later return different content.
            Response.Headers.CacheControl = string.IsNullOrEmpty(v)
                ? "public, max-age=3600"
                : "public, max-age=604800, immutable";
            return File(data, contentType);
        }
    }
}
