using System.Globalization;

namespace EvteZo.Common;

/// <summary>
/// Feste Betragsform des Programms.
///
/// Geld wird mit zwei Nachkommastellen und einem Punkt als Dezimaltrenner gezeigt
/// und geschrieben.
///
/// Warum fest? Sonst bestimmt die Spracheinstellung des Geräts, ob dort 15.50 oder
/// 15,50 steht.
/// </summary>
public static class MoneyFormat
{
    // Apostroph als Tausendertrenner: Schweizer Konvention –
    // der Punkt bleibt ausschliesslich Dezimaltrenner.
    private static readonly NumberFormatInfo GroupedNumbers = new()
    {
        NumberGroupSeparator = "'",
        NumberDecimalSeparator = ".",
        NumberGroupSizes = [3]
    };

    /// <summary>Anzeige, zwei Nachkommastellen, Tausendertrennung: «1'234.50».</summary>
    public static string Display(decimal value)
    {
        // Example: 1234.5 gives "1'234.50", 0.5 gives "0.50" and -1234.5 gives "-1'234.50".
        return value.ToString("#,##0.00", GroupedNumbers);
    }

    /// <summary>Dasselbe ohne Tausendertrennung, für Eingabefelder, die der Server direkt parst.</summary>
    public static string Invariant(decimal value)
    {
        // Example: 1234.5 gives "1234.50". There is no apostrophe, which decimal.Parse with the
        // invariant culture would not accept.
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
