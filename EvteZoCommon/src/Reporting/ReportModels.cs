/*
 * Report data for one event: article rows, revenue per payment method and an order count, with
 * totals summed from the rows.
 */
namespace EvteZo.Common.Reporting;

/// <summary>Einzel-Zeile im Event-Report pro Kategorie/Artikel (Aggregat).</summary>
public record ReportRow(string Category, string Article, int QuantitySold, decimal Revenue);

public record PaymentRevenue(string Method, decimal Revenue);

public class EventReport
{
    public string EventName { get; set; }
    public DateOnly EventDate { get; set; }
    public IList<ReportRow> Rows { get; set; }
    public int OrderCount { get; set; }
    /// <summary>
    /// Both totals are recomputed from Rows on each read, so Rows must be set first.
    /// </summary>
    public int TotalQuantity => Rows.Sum(r => r.QuantitySold);
    /// <summary>
    /// For example, rows with revenues 12.50 and 7.50 give 20.00.
    /// </summary>
    public decimal TotalRevenue => Rows.Sum(r => r.Revenue);
    public IList<PaymentRevenue> PaymentRevenues { get; set; } = new List<PaymentRevenue>();
    public bool HasPaymentMethods { get; set; }
}
