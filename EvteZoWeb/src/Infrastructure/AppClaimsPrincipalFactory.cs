/*
 * Extends the standard Identity claims with the user's tenant id as "tid" and display name as
 * "dname". ClaimsPrincipalExtensions and HttpContextTenantProvider read "tid" back.
 */
using System.Security.Claims;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;

namespace EvteZo.Web.Infrastructure;

public class AppClaimsPrincipalFactory : UserClaimsPrincipalFactory<ApplicationUser, ApplicationRole>
{
    public AppClaimsPrincipalFactory(UserManager<ApplicationUser> userManager, RoleManager<ApplicationRole> roleManager,
        Microsoft.Extensions.Options.IOptions<IdentityOptions> options)
        : base(userManager, roleManager, options)
    {
    }

    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(ApplicationUser user)
    {
        var identity = await base.GenerateClaimsAsync(user);
        // A user without a tenant gets no "tid" claim. The tenant then comes from request items or
        // the acting cookie.
        if (user.TenantId is { } tenantId)
            identity.AddClaim(new Claim("tid", tenantId.ToString()));
        // A blank display name adds no "dname" claim, rather than an empty one.
        if (!string.IsNullOrWhiteSpace(user.DisplayName))
            identity.AddClaim(new Claim("dname", user.DisplayName));
        return identity;
    }
}
