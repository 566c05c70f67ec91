using EvteZo.Web.Infrastructure;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Overview page of an admin area: the menu entries of the area as cards, a label →
/// count dictionary for the badges and an optional warning per card.
/// </summary>
public class AdminOverviewViewModel
{
    /// <summary>The area the overview belongs to (delivers the menu entries).</summary>
    public AdminMenuArea Area { get; set; } = null!;

    /// <summary>Item count per card label (e.g. "Anlässe" → 3).</summary>
    public IDictionary<string, int> Counts { get; set; } = new Dictionary<string, int>();

    /// <summary>Optional warning text per card label (e.g. "Keine Kategorien vorhanden").</summary>
    public IDictionary<string, string> Warnings { get; set; } = new Dictionary<string, string>();
}
