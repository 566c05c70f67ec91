using EvteZo.Web.Models;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// One admin area: its overview controller, the entries listed on that overview, and further
/// controllers whose pages belong to the area without an entry of their own.
/// </summary>
public record AdminMenuArea(string Title, string OverviewController, IList<AdminMenuEntry> Entries, IList<string> ExtraControllers)
{
    /// <summary>
    /// A null controller never matches. These comparisons are case-sensitive, unlike
    /// AreaByOverview, which ignores case.
    /// </summary>
    public bool Contains(string controller) => controller is not null
        && (controller == OverviewController || Entries.Any(e => e.Controller == controller) || ExtraControllers.Contains(controller));
}

/// <summary>
/// The structure of the admin back office: every admin page belongs to one of these areas and is reachable from its
/// main page (<see cref="AdminMenuEntry"/>).
/// </summary>
public static class AdminMenu
{
    /// <summary>
    /// The legacy overview breadcrumb label ("Verwaltung"). Replaced by the area's title as soon as a controller
    /// belongs to an area.
    /// </summary>
    public const string LegacyRoot = "Verwaltung";

    /// <summary>
    /// Order matters: AreaOf returns the first area containing a controller, so a controller listed
    /// in two areas is always rooted at the earlier one.
    /// </summary>
    public static IList<AdminMenuArea> Areas { get; } =
    [
        new(
            Title: "Anlässe",
            OverviewController: "Events",
            Entries:
            [
                new("Alle Anlässe", "Events", "All", "bi-calendar-event",
                    "Anlässe anlegen, öffnen und schliessen – mit Menükarte, Tischen, Stationen und Bestellungen."),
                new("Auswertung", "Reports", "Index", "bi-bar-chart",
                    "Verkäufe und Umsatz eines Anlasses auswerten."),
            ],
            ExtraControllers: ["Menu", "Tables", "Stations", "EventPaymentMethods", "Orders", "Dashboard", "Qr"]),

        new(
            Title: "Stammdaten",
            OverviewController: "Masterdata",
            Entries:
            [
                new("Kategorien", "Categories", "Index", "bi-tags",
                    "Artikelkategorien anlegen und ordnen – sie bestimmen, welche Station was zubereitet."),
                new("Artikel", "Articles", "Index", "bi-cup-straw",
                    "Produkte mit Beschreibung und Bild – daraus entsteht die Menükarte jedes Anlasses."),
                new("Zahlungsmittel", "PaymentMethods", "Index", "bi-credit-card",
                    "Bar, TWINT und weitere Zahlungsmittel – freiwillig, für Vereine ohne reine Barkasse."),
            ],
            ExtraControllers: []),

        new(
            Title: "Einstellungen",
            OverviewController: "Settings",
            Entries:
            [
                new("Vereinsangaben", "Settings", "Details", "bi-building",
                    "Vereinsname, Info-E-Mail, Währung und Vereinslogo."),
                new("E-Mail Server", "Settings", "Smtp", "bi-envelope-at",
                    "Über welchen Server der Verein Quittungen und Zugangslinks verschickt."),
                new("Benutzer", "Users", "Index", "bi-person-gear",
                    "Administratoren des Vereins und ihre Zwei-Faktor-Authentifizierung."),
                new("Datenexport", "Settings", "Export", "bi-file-earmark-spreadsheet",
                    "Alle Vereinsdaten als Excel-Datei herunterladen."),
                new("Datenlöschung", "Settings", "Delete", "bi-trash3",
                    "Den ganzen Verein mit allen Daten endgültig löschen."),
            ],
            ExtraControllers: []),
    ];

    /// <summary>The area a controller belongs to, or <c>null</c> (home, login, help, errors).</summary>
    public static AdminMenuArea? AreaOf(string controller) => Areas.FirstOrDefault(a => a.Contains(controller));

    /// <summary>The area whose main page is the given controller, or <c>null</c> if it is not an overview.</summary>
    public static AdminMenuArea? AreaByOverview(string controller) => Areas.FirstOrDefault(a =>
        string.Equals(a.OverviewController, controller, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces the <see cref="LegacyRoot"/>-rooted default breadcrumb by the area structure: the legacy root is
    /// dropped and every page of an area is rooted at its area. Breadcrumbs of pages without an area, or not rooted
    /// at <see cref="LegacyRoot"/>, stay as they are.
    /// </summary>
    public static List<BreadcrumbItem> Breadcrumb(IList<BreadcrumbItem> crumbs, string controller,
        Func<AdminMenuArea, string> areaUrl)
    {
        // Always a new list, so the caller's crumbs are never modified.
        var result = new List<BreadcrumbItem>();
        // Only breadcrumbs that start with the legacy root and belong to a controller of an area
        // are restructured; all others are copied unchanged.
        if (crumbs.Count == 0 || crumbs[0].Label != LegacyRoot || AreaOf(controller) is not { } area)
        {
            result.AddRange(crumbs);
            return result;
        }

        // A crumb carrying the area's title collapses into the area root element, keeping its own link if it has one.
        var rest = crumbs.Skip(1).ToList();
        // Example: "Verwaltung › Anlässe › Menü" becomes "Anlässe › Menü"; "Verwaltung › Menü"
        // also becomes "Anlässe › Menü", with the area link on the root.
        if (rest.Count > 0 && rest[0].Label == area.Title)
        {
            // A crumb without its own Url gets the area link instead.
            result.Add(new BreadcrumbItem(area.Title, rest[0].Url ?? areaUrl(area)));
            rest.RemoveAt(0);
        }
        else
        {
            result.Add(new BreadcrumbItem(area.Title, areaUrl(area)));
        }
        result.AddRange(rest);
        return result;
    }
}
