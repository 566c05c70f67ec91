using EvteZo.Common.Enums;

namespace EvteZo.Common;

/// <summary>
/// Wie ein Bestellstatus im Besucherkonto erscheint.
///
/// Der Besucher soll den Weg seiner Bestellung mitverfolgen können:
///     Eingegangen
///     In Zubereitung
///     Fertig – wird gebracht
///     Ausgeliefert
///     Storniert
///
/// Ohne Auslieferungskontrolle heissen «Fertig – wird gebracht» und «Ausgeliefert» schlicht «Fertig».
///
/// Statusnamen wie «New» oder «InProgress» gehören nicht in die Besucherkarte.
/// </summary>
public static class OrderStatusText
{
    // hier an einer Stelle, damit alle Anzeigen denselben Wortlaut zeigen.
    public static string Visitor(OrderStatus status, bool deliveryTracked = true)
    {
        // The "or" is a pattern combinator, so this reads as untracked and Ready-or-Delivered.
        // New, InProgress and Cancelled keep their normal text.
        if (!deliveryTracked && status is OrderStatus.Ready or OrderStatus.Delivered)
        {
            return "Fertig";
        }

        // A value without a case shows its enum name, so a new status must be added here to get
        // visitor wording.
        return status switch
        {
            OrderStatus.New => "Eingegangen",
            OrderStatus.InProgress => "In Zubereitung",
            OrderStatus.Ready => "Fertig – wird gebracht",
            OrderStatus.Delivered => "Ausgeliefert",
            OrderStatus.Cancelled => "Storniert",
            _ => status.ToString()
        };
    }

    // Bootstrap-Klassen für die Besucherkarte
    public static string VisitorBadge(OrderStatus status)
    {
        // Ready and Delivered share bg-success, so the merged «Fertig» looks the same whichever
        // status it came from. The badge ignores deliveryTracked.
        return status switch
        {
            OrderStatus.New => "bg-secondary",
            OrderStatus.InProgress => "bg-info text-dark",
            OrderStatus.Ready => "bg-success",
            OrderStatus.Delivered => "bg-success",
            OrderStatus.Cancelled => "bg-danger",
            _ => "bg-secondary"
        };
    }

    /// <summary>Alle Texte je Status – einmal gerendert, keine Doppelpflege.</summary>
    public static IDictionary<string, string> VisitorTexts(bool deliveryTracked = true)
    {
        // Keys are the enum names; for example, "InProgress" maps to "In Zubereitung".
        return Enum.GetValues<OrderStatus>().ToDictionary(s => s.ToString(), s => Visitor(s, deliveryTracked));
    }

    public static IDictionary<string, string[]> VisitorBadges(bool deliveryTracked = true)
    {
        // Each value is a pair: index 0 holds the visitor text and index 1 the badge classes.
        return Enum.GetValues<OrderStatus>()
            .ToDictionary(s => s.ToString(), s => new[] { Visitor(s, deliveryTracked), VisitorBadge(s) });
    }
}
