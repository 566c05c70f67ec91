namespace EvteZo.Common;

/// <summary>Ein einzelner Punkt der Lizenzbestimmungen.</summary>
/// <param name="Heading">Nummerierte Überschrift, z. B. "3. Weitergabe".</param>
/// <param name="Text">Fliesstext des Punkts.</param>
public record LicenseClause(string Heading, string Text);

/// <summary>
/// Texte der Software-Lizenz "Bestell-Bar".
/// </summary>
public static class LicenseInfo
{
    /// <summary>
    /// Being const, this value and the two that follow are compiled into every assembly that
    /// references them. A changed text therefore shows up there only after those assemblies are
    /// rebuilt.
    /// </summary>
    public const string Title = "Bestell-Bar — Software-Lizenz (Freeware)";

    public const string Copyright = "Copyright © 2026 Erika Beispiel. Alle Rechte vorbehalten.";

    public const string Intro =
        "Dies ist keine Open-Source-Lizenz im Sinne der OSI. Die Nutzung ist kostenlos; eine Bearbeitung und der Verkauf sind jedoch nicht gestattet.";

    /// <summary>
    /// The numbers are part of each heading string and are not derived from the position in the
    /// list. Inserting or removing a clause means renumbering the headings by hand. The property
    /// has only a getter, so the list reference cannot be replaced. Because it is exposed as a
    /// mutable IList, any caller can still add, remove or reorder clauses, and every later reader
    /// in the process sees that change.
    /// </summary>
    public static IList<LicenseClause> Clauses { get; } = new List<LicenseClause>
    {
        new("1. Begriffe",
            "„Software“ bezeichnet die Anwendung „Bestell-Bar“ einschliesslich Binärdateien, Oberflächen/Anzeigen, Texte, Grafiken und Logos."),

        new("2. Nutzung",
            "Jede Person darf die Software kostenlos herunterladen, installieren und für beliebige Zwecke (auch im Rahmen von Vereins- oder Geschäftstätigkeit) nutzen."),

        new("3. Weitergabe",
            "Die Weitergabe ist nur als vollständige, unveränderte Kopie, unentgeltlich und unter Beibehaltung dieser Lizenz sowie aller Urheber- und Rechtevermerke gestattet."),

        new("4. Keine Bearbeitung",
            "Das Bearbeiten, Verändern, Übersetzen, Dekompilieren (soweit gesetzlich abdingbar), Anpassen oder Erstellen abgeleiteter Werke ist nicht gestattet. Insbesondere dürfen die Anzeigen/Benutzeroberfläche, Texte, Logos und Hinweise nicht verändert werden. Die Verbreitung veränderter Fassungen ist untersagt."),

        new("5. Kein Verkauf",
            "Verkauf, Vermietung, Verleih, Sublizenzierung oder das Erheben eines Entgelts für die Software (oder den Zugang dazu) sind untersagt."),

        new("6. Drittkomponenten",
            "Die Software enthält Komponenten Dritter (z. B. Bootstrap, jQuery, QRCoder, SkiaSharp), die ihren eigenen Lizenzen unterliegen; diese bleiben unberührt."),

        new("7. Keine Gewähr / Haftung",
            "Die Software wird „wie besehen“ ohne jegliche Gewährleistung bereitgestellt. Eine Haftung für Schäden aus Nutzung oder Nichtnutzung ist im gesetzlich zulässigen Rahmen ausgeschlossen."),

        new("8. Beendigung",
            "Bei Verstoss gegen diese Lizenz erlöschen die eingeräumten Rechte automatisch."),

        new("9. Anwendbares Recht",
            "Es gilt schweizerisches Recht; Gerichtsstand ist der Sitz des Rechteinhabers."),
    };
}
