namespace EvteZo.Bll;

/// <summary>Role names for attributes; the same values as EvteZo.Common.Constants.Roles.</summary>
public static class AppRoles
{
    public const string SuperAdmin = EvteZo.Common.Constants.Roles.SuperAdmin;
}
