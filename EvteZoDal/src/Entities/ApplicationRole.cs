using Microsoft.AspNetCore.Identity;

namespace EvteZo.Dal.Entities;

/// <summary>
/// Identity role with a Guid key; Program creates one for each name in Roles.All.
/// </summary>
public class ApplicationRole : IdentityRole<Guid>
{
    public ApplicationRole()
    {
    }

    public ApplicationRole(string roleName) : base(roleName)
    {
    }
}
