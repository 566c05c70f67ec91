/*
 * Two role name constants, plus All, an array holding both names.
 */
namespace EvteZo.Common.Constants;

public static class Roles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string TenantAdmin = "TenantAdmin";
    public static readonly string[] All = [ SuperAdmin, TenantAdmin ];
}
