/*
 * Role names, access scope values and claim keys, kept as shared string constants.
 */
namespace EvteZo.Common.Constants;

public static class Roles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string TenantAdmin = "TenantAdmin";

    /// <summary>
    /// Holds both role constants; a role added above is only included here if it is also listed.
    /// </summary>
    public static readonly string[] All = { SuperAdmin, TenantAdmin };
}

public static class AccessScopes
{
    public const string Station = "station";
    public const string Delivery = "delivery";
}

public static class AppClaims
{
    public const string TenantId = "tid";
    public const string DisplayName = "dname";
}
