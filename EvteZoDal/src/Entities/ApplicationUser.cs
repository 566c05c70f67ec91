using Microsoft.AspNetCore.Identity;

namespace EvteZo.Dal.Entities;

/// <summary>A login: a club admin (TenantId set) or the platform admin (no tenant).</summary>
public class ApplicationUser : IdentityUser<Guid>
{
    public Guid? TenantId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTime? LastLoginAt { get; set; }
}
