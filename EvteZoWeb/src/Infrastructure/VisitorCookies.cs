namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Cookie-name helpers for the visitor board, shared so every caller computes the same names.
/// </summary>
public static class VisitorCookies
{
    // The event GUID is written without hyphens (the "N" format).
    /// <summary>Prefix for the persistent visitor-session cookie: <c>vsid_&lt;guid N&gt;</c>.</summary>
    public const string SessionPrefix = "vsid_";
    /// <summary>Prefix for the last-used display-name cookie: <c>vname_&lt;guid N&gt;</c>.</summary>
    public const string NamePrefix = "vname_";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens or braces, so each event always maps to
    /// the same cookie name.
    /// </summary>
    public static string Session(Guid eventId) => $"{SessionPrefix}{eventId:N}";
    public static string Name(Guid eventId) => $"{NamePrefix}{eventId:N}";
}
