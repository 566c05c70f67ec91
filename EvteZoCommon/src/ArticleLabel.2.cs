namespace EvteZo.Common;

/// <summary>
/// Anzeige des Namens eines Artikels – mit der Alterskennzeichnung, falls der Artikel als nur
/// für Erwachsene markiert ist. Für Bons (reine Textrenderer) und vergleichbare Stellen, die
/// nur Text ausgeben können.
/// </summary>
public static class ArticleLabel
{
    /// <summary>Die platzsparende Jugendschutz-Kennzeichnung.</summary>
    public const string AdultsOnlyMarker = "*JS*";

    /// <summary>
    /// Appends the marker after a single space; when adultsOnly is false the name is returned
    /// unchanged, so no trailing space appears.
    /// </summary>
    public static string Format(string name, bool adultsOnly)
        => adultsOnly ? $"{name} {AdultsOnlyMarker}" : name;
}
