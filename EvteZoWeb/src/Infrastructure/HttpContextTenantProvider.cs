using System.Security.Claims;
using EvteZo.Dal;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Resolves the tenant of the current request: set explicitly at login / self-registration, otherwise from the
/// authenticated user's claim, otherwise from the SuperAdmin's "acting as" cookie.
/// </summary>
public class HttpContextTenantProvider : ITenantProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public const string TenantItemKey = "CurrentTenantId";
    public const string ActingTenantCookie = "acting_tenant";
    public const string ActingTenantNameCookie = "acting_tenant_name";

    public HttpContextTenantProvider(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid? TenantId
    {
        get
        {
            var context = _httpContextAccessor.HttpContext;
            // Without a current request there is no tenant.
            if (context is null) return null;

            // Only a boxed Guid counts. Any other value stored under the key falls through to the
            // claim.
            if (context.Items.TryGetValue(TenantItemKey, out var value) && value is Guid fromItem)
                return fromItem;

            // A missing or unparsable claim falls through to the cookie.
            var claim = context.User?.FindFirstValue("tid");
            if (Guid.TryParse(claim, out var fromClaim))
                return fromClaim;

            // Only a SuperAdmin's cookie is honoured. A SuperAdmin who also carries a valid "tid"
            // claim gets that tenant instead, since the claim is checked earlier.
            if (context.User?.IsInRole("SuperAdmin") == true
                && context.Request.Cookies.TryGetValue(ActingTenantCookie, out var cookie)
                && Guid.TryParse(cookie, out var fromCookie))
                return fromCookie;

            return null;
        }
    }
}
