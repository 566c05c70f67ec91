namespace EvteZo.Common;

/// <summary>Eine Lizenzbestimmung: Titel und Text.</summary>
public record LicenseClause(string Heading, string Text);

/// <summary>
/// Lizenztext der Anwendung «Bestell-Bar».
/// </summary>
public static class LicenseInfo
{
    /// <summary>
    /// Heading shown above the license text, naming the application and calling it freeware.
    /// </summary>
    public const string Title = "Bestell-Bar — Software-Lizenz (Freeware)";
    public const string Copyright = "Copyright © 2026 Max Muster. Alle Rechte vorbehalten.";
    /// <summary>
    /// Introductory paragraph shown before the clauses. It says use is free of charge, while
    /// editing and selling are not permitted.
    /// </summary>
    public const string Intro = "Dies ist keine Open-Source-Lizenz im Sinne der OSI. Die Nutzung ist kostenlos; eine Bearbeitung und der Verkauf sind jedoch nicht gestattet.";

    /// <summary>
    /// Nine clauses in display order. Each heading carries its own number ("1." to "9."), so a
    /// clause inserted or moved in this list also needs its heading renumbered, or the shown
    /// numbering falls out of sequence. Clause 6 lists third-party components, which keep their own
    /// licenses.
    /// </summary>
    public static IList<LicenseClause> Clauses { get; } = new List<LicenseClause>
    {
        new("1. Begriffe", "„Software“ bezeichnet die Anwendung „Bestell-Bar“ einschliesslich Binärdateien, Oberflächen/Anzeigen, Texte, Grafiken und Logos."),
        new("2. Nutzung", "Jede Person darf die Software kostenlos herunterladen, installieren und für beliebige Zwecke (auch im Rahmen von Vereins- oder Geschäftstätigkeit) nutzen."),
        new("3. Weitergabe", "Die Weitergabe ist nur als vollständige, unveränderte Kopie, unentgeltlich und unter Beibehaltung dieser Lizenz sowie aller Urheber- und Rechtevermerke gestattet."),
        new("4. Keine Bearbeitung", "Das Bearbeiten, Verändern, Übersetzen, Dekompilieren (soweit gesetzlich abdingbar), Anpassen oder Erstellen abgeleiteter Werke ist nicht gestattet. Insbesondere dürfen die Anzeigen/Benutzeroberfläche, Texte, Logos und Hinweise nicht verändert werden. Die Verbreitung veränderter Fassungen ist untersagt."),
        new("5. Kein Verkauf", "Verkauf, Vermietung, Verleih, Sublizenzierung oder das Erheben eines Entgelts für die Software (oder den Zugang dazu) sind untersagt."),
        new("6. Drittkomponenten", "Die Software enthält Komponenten Dritter (z. B. Bootstrap, jQuery, QRCoder, SkiaSharp), die ihren eigenen Lizenzen unterliegen; diese bleiben unberührt."),
        new("7. Keine Gewähr / Haftung", "Die Software wird „wie besehen“ ohne jegliche Gewährleistung bereitgestellt. Eine Haftung für Schäden aus Nutzung oder Nichtnutzung ist im gesetzlich zulässigen Rahmen ausgeschlossen."),
        new("8. Beendigung", "Bei Verstoss gegen diese Lizenz erlöschen die eingeräumten Rechte automatisch."),
        new("9. Anwendbares Recht", "Es gilt schweizerisches Recht; Gerichtsstand ist der Sitz des Rechteinhabers.")
    };
}
