/*
 * Serves a tenant's logo bytes from TenantService anonymously and answers 404 when none is stored.
 * A non-empty v query value makes the response cacheable for a week as immutable; otherwise it is
 * cached for one hour.
 */
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Controllers
{
    /// <summary>
    /// Liefert das Logo eines Mandanten aus der Datenbank (<c>~/logo/{id}</c>);
    /// gecacht über den versionierten Query-String.
    /// </summary>
    [AllowAnonymous]
    [Route("logo")]
    public class LogoController : Controller
    {
        private readonly TenantService _tenants;

        public LogoController(TenantService tenants)
        {
            _tenants = tenants;
        }

        [HttpGet("{tenantId:guid}")]
        public async Task<IActionResult> Index(Guid tenantId, string? v)
        {
            var logo = await _tenants.GetLogoAsync(tenantId);
            if (logo == null) return NotFound();

            // 604800 seconds is seven days. A new v gives a new URL, so an immutable copy is never
            // reused for another value.
            Response.Headers.CacheControl = string.IsNullOrEmpty(v)
                ? "public, max-age=3600"
                : "public, max-age=604800, immutable";
            return File(logo.Data, logo.ContentType);
        }
    }
}
