namespace EvteZo.Bll.Services;

/// <summary>
/// One printed line. LineTotal is the amount for the whole Quantity, not per unit.
/// </summary>
public record DeliveryLine(string ArticleName, bool AdultsOnly, int Quantity, decimal LineTotal);

/// <summary>
/// One unit to print: the lines of an order that go to one station.
/// </summary>
public record DeliveryUnit(Guid OrderId, int OrderNumber, string TableLabel, string CustomerName,
    Guid StationId, string StationName,
    IList<DeliveryLine> Lines, decimal Subtotal,
    bool IsPaid, string PaymentMethodName, decimal OrderTotal, bool HasOtherParts);
