/*
 * Manages a club's admin accounts through Identity's UserManager and checks the club on every
 * lookup. Users carry no tenant query filter, so each query names TenantId itself. A user of
 * another club is therefore treated as not found. Create and update both keep UserName equal to
 * the e-mail, and ToResult turns IdentityResult errors into a ServiceResult.
 */
using EvteZo.Common;
using EvteZo.Common.Constants;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// The admin accounts of a club. Every call names the club, and a user of another club is
/// treated as not found.
/// </summary>
public class UserService
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;

    public UserService(ApplicationDbContext db, UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    /// <summary>
    /// Users have no tenant query filter, so the TenantId condition here is the only club scope.
    /// </summary>
    public Task<int> CountUsersAsync(Guid tenantId) => _db.Users.CountAsync(u => u.TenantId == tenantId);

    public Task<List<ApplicationUser>> GetUsersAsync(Guid tenantId) =>
        _db.Users.AsNoTracking().Where(u => u.TenantId == tenantId).OrderBy(u => u.DisplayName).ToListAsync();

    /// <summary>
    /// Returns only the Ids of users in this club who have two-factor switched on.
    /// </summary>
    public Task<List<Guid>> GetTwoFactorUserIdsAsync(Guid tenantId) =>
        _db.Users.Where(u => u.TenantId == tenantId && u.TwoFactorEnabled).Select(u => u.Id).ToListAsync();

    /// <summary>
    /// The query is tracked, so callers can pass the user straight to UserManager for updates or
    /// deletion.
    /// </summary>
    public Task<ApplicationUser?> GetUserAsync(Guid tenantId, Guid id) =>
        _db.Users.FirstOrDefaultAsync(u => u.Id == id && u.TenantId == tenantId);

    /// <summary>Creates a club admin the same way the club's first admin is created.</summary>
    public async Task<ServiceResult> CreateUserAsync(Guid tenantId, string email, string password, string displayName)
    {
        email = email.Trim();
        if (await _userManager.FindByEmailAsync(email) != null)
            return ServiceResult.Fail($"Es existiert bereits ein Benutzer mit der E-Mail '{email}'.");

        var user = new ApplicationUser
        {
            UserName = email,
            Email = email,
            EmailConfirmed = true,
            DisplayName = displayName.Trim(),
            TenantId = tenantId,
        };
        var result = ToResult(await _userManager.CreateAsync(user, password));
        if (!result.Succeeded)
            return result;

        await _userManager.AddToRoleAsync(user, Roles.TenantAdmin);
        return ServiceResult.Success();
    }

    public async Task<ServiceResult> UpdateUserAsync(Guid tenantId, Guid id, string displayName, string email)
    {
        // The club check runs first; the shared update only sees users that passed it.
        var user = await GetUserAsync(tenantId, id);
        if (user == null) return ServiceResult.Fail("Benutzer nicht gefunden.");
        return await UpdateAsync(user, displayName, email);
    }

    /// <summary>The signed-in user changes their own name and login e-mail.</summary>
    public async Task<ServiceResult> UpdateOwnProfileAsync(Guid userId, string displayName, string email)
    {
        // Looks the user up by Id alone, with no club condition; callers pass the signed-in user's
        // own Id.
        var user = await _userManager.FindByIdAsync(userId.ToString());
        if (user == null) return ServiceResult.Fail("Benutzer nicht gefunden.");
        return await UpdateAsync(user, displayName, email);
    }

    private async Task<ServiceResult> UpdateAsync(ApplicationUser user, string displayName, string email)
    {
        email = email.Trim();
        // Only another account with this address blocks the change, so keeping your own e-mail
        // passes.
        var other = await _userManager.FindByEmailAsync(email);
        if (other != null && other.Id != user.Id)
            return ServiceResult.Fail($"Es existiert bereits ein Benutzer mit der E-Mail '{email}'.");

        user.DisplayName = displayName.Trim();
        user.Email = email;
        // UserName follows the e-mail, so the login changes together with the address.
        user.UserName = email;
        return ToResult(await _userManager.UpdateAsync(user));
    }

    public async Task<ServiceResult> DeleteUserAsync(Guid tenantId, Guid id)
    {
        var user = await GetUserAsync(tenantId, id);
        if (user == null) return ServiceResult.Fail("Benutzer nicht gefunden.");
        // DeleteAsync only runs after the club check in GetUserAsync.
        return ToResult(await _userManager.DeleteAsync(user));
    }

    /// <summary>Switches two-factor off and drops the authenticator key and recovery codes.</summary>
    public async Task<ServiceResult> ResetTwoFactorAsync(Guid tenantId, Guid id)
    {
        var user = await GetUserAsync(tenantId, id);
        if (user == null) return ServiceResult.Fail("Benutzer nicht gefunden.");
        await _userManager.SetTwoFactorEnabledAsync(user, false);
        await _userManager.ResetAuthenticatorKeyAsync(user);
        // Generating zero codes replaces the stored recovery codes with none, so old codes stop
        // working.
        await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 0);
        return ServiceResult.Success();
    }

    private static ServiceResult ToResult(IdentityResult result) =>
        result.Succeeded
            ? ServiceResult.Success()
            : ServiceResult.Fail(result.Errors.Select(e => e.Description).ToArray());
}
