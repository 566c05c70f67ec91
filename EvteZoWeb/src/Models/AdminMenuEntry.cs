namespace EvteZo.Web.Models;

/// <summary>
/// One card of an admin area overview. <see cref="Key"/> names it for counts and warnings: the
/// controller, or "Controller:Action" when the action is not Index.
/// </summary>
public record AdminMenuEntry(string Label, string Controller, string Action, string Icon, string Description)
{
    public string Key => Action == "Index" ? Controller : $"{Controller}:{Action}";
}
