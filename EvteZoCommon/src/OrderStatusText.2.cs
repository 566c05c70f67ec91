/*
 * Maps each order status to the label a visitor sees and a Bootstrap badge class. Both are also
 * precomputed into dictionaries keyed by the enum member name, built once from Enum.GetValues, for
 * callers that need the whole table at once.
 */
using EvteZo.Common.Enums;

namespace EvteZo.Common;

/// <summary>
/// Besuchersicht auf den Status einer Bestellung: Anzeigetext und Bootstrap-Badge-Klasse.
/// </summary>
public static class OrderStatusText
{
    /// <summary>
    /// A value without a named member, such as an integer cast to the enum, falls through to the
    /// default arm and shows its number as text instead of throwing.
    /// </summary>
    public static string Visitor(OrderStatus status) => status switch
    {
        OrderStatus.New => "Eingegangen",
        OrderStatus.InProgress => "In Zubereitung",
        OrderStatus.Ready => "Fertig – wird gebracht",
        OrderStatus.Delivered => "Ausgeliefert",
        OrderStatus.Cancelled => "Storniert",
        _ => status.ToString(),
    };

    /// <summary>Bootstrap-Badge-Klasse zur sichtbaren Kontrolle der Besuchersicht.</summary>
    public static string VisitorBadge(OrderStatus status) => status switch
    {
        OrderStatus.New => "bg-secondary",
        OrderStatus.InProgress => "bg-info text-dark",

        OrderStatus.Ready => "bg-success",

        OrderStatus.Delivered => "bg-success",

        OrderStatus.Cancelled => "bg-danger",

        _ => "bg-secondary",
    };

    // Schlüssel ist jeweils der Name des Status.
    public static IDictionary<string, string> VisitorTexts { get; } =
        Enum.GetValues<OrderStatus>().ToDictionary(s => s.ToString(), Visitor);

    /// <summary>
    /// Each value is a two-element array with the label at index 0 and the badge class at index 1.
    /// Ready and Delivered share a class, so only the label tells them apart.
    /// </summary>
    public static IDictionary<string, string[]> VisitorBadges { get; } =
        Enum.GetValues<OrderStatus>().ToDictionary(s => s.ToString(), s => new[] { Visitor(s), VisitorBadge(s) });
}
