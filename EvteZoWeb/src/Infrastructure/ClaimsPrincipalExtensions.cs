/*
 * Reads the "tid" claim back as a Guid. A missing or malformed value gives null, and the required
 * variant then throws.
 */
using System.Security.Claims;

namespace EvteZo.Web.Infrastructure;

public static class ClaimsPrincipalExtensions
{
    public static Guid? GetTenantId(this ClaimsPrincipal principal)
    {
        var value = principal.FindFirstValue("tid");
        return Guid.TryParse(value, out var tenantId) ? tenantId : null;
    }

    public static Guid GetRequiredTenantId(this ClaimsPrincipal principal) =>
        principal.GetTenantId() ?? throw new InvalidOperationException("Current user has no tenant.");
}
