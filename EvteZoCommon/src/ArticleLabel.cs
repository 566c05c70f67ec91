namespace EvteZo.Common;

/// <summary>
/// Wie Artikel gekennzeichnet werden.
///
/// Das *JS* zeigt, dass der Artikel nur mit Altersprüfung abgegeben wird.
/// </summary>
public static class ArticleLabel
{
    /// <summary>Das Zeichen als Text – wo es angezeigt wird.</summary>
    public const string AdultsOnlyMarker = "*JS*";

    /// <summary>
    /// Name eines Artikels, erweitert um das Kennzeichen falls nötig.
    ///
    /// Hier an einer Stelle, damit alle Anzeigen und der Bon dasselbe sagen.
    /// </summary>
    public static string Format(string name, bool adultsOnly)
    {
        // Example: ("Bier", true) gives "Bier *JS*", with one space before the marker; with false
        // the name comes back unchanged.
        return adultsOnly ? $"{name} {AdultsOnlyMarker}" : name;
    }
}
