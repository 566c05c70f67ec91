namespace EvteZo.Common.Constants;

/// <summary>Non-standard JWT claim types used by this API.</summary>
public static class AppClaims
{
    /// <summary>Carries the tenant's id on JWTs.</summary>
    public const string TenantId = "tid";
}
