namespace EvteZo.Common;

/// <summary>Eine veröffentlichte Version – Überschrift mit Datum, darunter die Liste der Anpassungen.</summary>
/// <param name="Version">Versionsnummer, z. B. "1.0.0".</param>
/// <param name="Date">Veröffentlichungsdatum.</param>
/// <param name="Changes">Die Anpassungen dieser Version, eine pro Eintrag.</param>
public record ReleaseEntry(string Version, DateOnly Date, IList<string> Changes);

/// <summary>
/// Versionen der Plattform, die neueste Veröffentlichung oben; <see cref="DownloadUrl"/> liefert
/// den Download für eine bestimmte Version.
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Basis der Downloads aller Programmversionen.
    /// </summary>
    public const string DownloadBaseUrl = "https://www.product-downloads.example/download";

    // Neueste zuerst.
    public static IList<ReleaseEntry> All { get; } = new List<ReleaseEntry>
    {
        new(
            "1.9.2",
            new DateOnly(2026, 9, 4),
            new List<string>
            {
                "Neu: Zwei-Faktor-Authentifizierung für Admin-Konten – freiwillig. Einrichten unter «Mein Konto» (oben rechts über dem Benutzernamen): QR-Code mit einer Authenticator-App scannen, Code bestätigen, zehn Wiederherstellungscodes sichern.",
                "Plattform: Neue Wartungsplanung mit einer Jahresübersicht der Anlass-Belegung über alle Vereine und einer Liste der nächsten freien Termine.",
            }),

        new(
            "1.9.1",
            new DateOnly(2026, 8, 15),
            new List<string>
            {
                "Neu: Zahlungsmittel. Der Verein hinterlegt seine Zahlungsmittel (z. B. Bar, TWINT, Karte) und wählt pro Anlass aus, welche gelten – beides freiwillig.",
                "Neu: Jugendschutz-Kennzeichnung für Artikel – gekennzeichnete Artikel tragen «*JS*» hinter dem Namen, in der Auslieferung hervorgehoben und auf dem Bon fett gedruckt.",
                "Bon: Bei Bestellungen über mehrere Stationen steht hinter dem Total zusätzlich der Gesamtbetrag der Bestellung.",
            }),

        new(
            "1.7.1",
            new DateOnly(2026, 8, 1),
            new List<string>
            {
                "Stabilitäts- und Geschwindigkeitsverbesserungen im Portal",
                "Kleine Anpassungen an der Oberfläche und dem Bon-Druck",
                "Notwendige Anpassungen für die Veröffentlichung der Print-App in Google Play und Microsoft Store",
            }),

        new(
            "1.0.0",
            new DateOnly(2026, 6, 27),
            new List<string>
            {
                "Erste Version von Bestell-Bar.",
                "Mandantenfähige Bestellsoftware für Vereinsanlässe: Besucher bestellen per Tisch-QR-Code ohne Login.",
                "Vereinsverwaltung: Anlässe (mit Von-/Bis-Datum), Kategorien, Artikel mit Preisen/Bildern, Tische und Stationen.",
                "Live-Stationsboards (SignalR) mit Zwei-Schritt-Quittierung sowie stationsweise Auslieferung und Barzahlungs-Erfassung.",
                "Auswertungen und Live-Dashboard pro Anlass, QR-Druckseiten, Menükarten-Druck und CSV-Export.",
                "Selbstregistrierung von Vereinen mit E-Mail-Bestätigung; pro Verein eigener SMTP-Server (Passwörter verschlüsselt gespeichert).",
            }),
    };

    /// <summary>Versionsnummer des aktuell laufenden Builds – immer der oberste Eintrag von <see cref="All"/>.</summary>
    public static string CurrentVersion => All[0].Version;

    /// <summary>
    /// Download des Release-Zips der angegebenen Version.
    /// </summary>
    public static string DownloadUrl(string version) => $"{DownloadBaseUrl}/bestell-bar-{version}.zip";
}
