/*
 * Keeps the user-facing release history as a list of ReleaseEntry records ordered newest first.
 * The current version and download links are derived from it. CurrentVersion reads the first
 * entry. DownloadUrl turns any version string into a download address under a fixed base, so the
 * archive and the links stay consistent only while the list keeps that order.
 */
namespace EvteZo.Common;

/// <summary>
/// Archiv der Versionen von «Bestell-Bar» für den Benutzer.
/// Neueste zuerst – die aktuelle Version ist der erste Eintrag.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Base address for the download links. DownloadUrl appends the file name for a given version.
    /// </summary>
    public const string DownloadBaseUrl = "https://www.bestell-bar.example/download";

    /// <summary>
    /// Entries must stay sorted newest first, because CurrentVersion takes index 0 rather than
    /// comparing versions or dates. A new release therefore goes at the top of the list. Each entry
    /// holds a version string, a release date and the list of change lines shown to the user. Some
    /// change texts are verbatim strings only to allow quotes and long lines; they contain no
    /// escapes.
    /// </summary>
    public static IList<ReleaseEntry> All { get; } = new List<ReleaseEntry>
    {
        new("1.10.3", new DateOnly(2026, 11, 9), new List<string>
        {
            "Optimierung der Menüführung",
            "Vereinheitlichung der Übersichtsseiten"
        }),
        new("1.10.2", new DateOnly(2026, 9, 28), new List<string>
        {
            "Optimierungen für grosse Anlässe",
            "Plattform: Hilfe und Installations-Scripts gibt es als eigene Downloads; die Scripts richten die Hilfe gleich mit ein."
        }),
        new("1.10.1", new DateOnly(2026, 9, 13), new List<string>
        {
            "Neu: Jeder Anlass hat seine eigene Währung. Sie wird beim Anlegen aus den Vereinseinstellungen übernommen und gehört danach zum Anlass – stellt der Verein später um, bleiben bestehende Anlässe unverändert.",
            "Neu: «Keine Auslieferungskontrolle» je Anlass. Holen z.B. die Gäste ihre Bestellung selbst ab, gilt sie als erledigt, sobald die Station auf «Fertig» tippt; die Liste «Auszuliefern» entfällt und der Gast sieht keinen Auslieferungsstatus. Die drei zuletzt abgeschlossenen Bestellungen bleiben im Stationsboard stehen, damit ein versehentliches «Fertig» zurückgenommen werden kann.",
            "Neu: «Keine Stationskontrolle» je Anlass – der reine Bon-Betrieb. An der Station wird nichts mehr quittiert: Eine eingehende Bestellung wird gedruckt und ist damit erledigt. Das Board zeigt nur noch die Spalte «Zuletzt gedruckt», je Karte mit «Bon erneut drucken» für den Fall, dass das Druckerpapier leer war.",
            "Neu: Dritter Logo-Schalter «Logo auf der E-Mail Quittung anzeigen». Das Logo wird mit der E-Mail mitgeschickt und nicht nur verlinkt, damit es auch bei blockierten externen Bildern erscheint.",
            "Unter «Mein Konto» lassen sich Name und Login-E-Mail nun selbst ändern.",
            @"Das Impressum nennt die verwendeten Fremdkomponenten mit ihren Lizenzen; die Betreiberangaben stammen neu aus der Konfiguration der Installation.",
            @"Schneller am Fest: Schriften und Symbole liefert die Anwendung jetzt selbst aus – kein Handy eines Gastes verbindet sich mehr mit Google oder einem CDN. Artikelbilder werden in den Listen als kleine Vorschau und erst beim Öffnen der Kategorie geladen.",
            @"Plattform: Neue Statistik über alle Vereine (Anlässe, Umsatz und Gäste je Zeitraum) sowie «Letzte Anmeldung», Anzahl Anlässe und neuster Anlass in der Vereinsliste."
        }),
        new("1.9.2", new DateOnly(2026, 9, 4), new List<string>
        {
            @"Neu: Zwei-Faktor-Authentifizierung für Admin-Konten – freiwillig. Einrichten unter «Mein Konto» (oben rechts über dem Benutzernamen): QR-Code mit einer Authenticator-App scannen, Code bestätigen, zehn Wiederherstellungscodes sichern.",
            "Plattform: Neue Wartungsplanung mit einer Jahresübersicht der Anlass-Belegung über alle Vereine und einer Liste der nächsten freien Termine."
        }),
        new("1.9.1", new DateOnly(2026, 8, 15), new List<string>
        {
            @"Neu: Zahlungsmittel. Der Verein hinterlegt seine Zahlungsmittel (z. B. Bar, TWINT, Karte) und wählt pro Anlass aus, welche gelten – beides freiwillig.",
            @"Neu: Jugendschutz-Kennzeichnung für Artikel – gekennzeichnete Artikel tragen «*JS*» hinter dem Namen, in der Auslieferung hervorgehoben und auf dem Bon fett gedruckt.",
            @"Bon: Bei Bestellungen über mehrere Stationen steht hinter dem Total zusätzlich der Gesamtbetrag der Bestellung."
        }),
        new("1.7.1", new DateOnly(2026, 8, 1), new List<string>
        {
            "Stabilitäts- und Geschwindigkeitsverbesserungen im Portal",
            "Kleine Anpassungen an der Oberfläche und dem Bon-Druck",
            "Notwendige Anpassungen für die Veröffentlichung der Print-App in Google Play und Microsoft Store"
        }),
        new("1.0.0", new DateOnly(2026, 6, 27), new List<string>
        {
            "Erste Version von Bestell-Bar.",
            "Mandantenfähige Bestellsoftware für Vereinsanlässe: Besucher bestellen per Tisch-QR-Code ohne Login.",
            "Vereinsverwaltung: Anlässe (mit Von-/Bis-Datum), Kategorien, Artikel mit Preisen/Bildern, Tische und Stationen.",
            "Live-Stationsboards (SignalR) mit Zwei-Schritt-Quittierung sowie stationsweise Auslieferung und Barzahlungs-Erfassung.",
            "Auswertungen und Live-Dashboard pro Anlass, QR-Druckseiten, Menükarten-Druck und CSV-Export.",
            "Selbstregistrierung von Vereinen mit E-Mail-Bestätigung; pro Verein eigener SMTP-Server (Passwörter verschlüsselt gespeichert)."
        })
    };

    /// <summary>
    /// Reads the first entry's version, so it reports whatever sits at the top of All, whether or
    /// not it is the highest number. On an empty list this would throw ArgumentOutOfRangeException.
    /// </summary>
    public static string CurrentVersion => All[0].Version;

    /// <summary>
    /// Builds the archive address for a version. The version is inserted unchanged, without
    /// escaping or any check that the version appears in All.
    /// </summary>
    public static string DownloadUrl(string version)
    {
        // For version "1.10.3" the result is DownloadBaseUrl followed by
        // "/bestell-bar-1.10.3.zip".
        return $"{DownloadBaseUrl}/bestell-bar-{version}.zip";
    }
}

/// <summary>
/// Record equality compares Changes by reference, not item by item. Two entries with equal texts in
/// separate lists are therefore not equal.
/// </summary>
public record ReleaseEntry(string Version, DateOnly Date, IList<string> Changes);
