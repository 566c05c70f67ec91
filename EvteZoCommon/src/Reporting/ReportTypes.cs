/*
 * Shapes a per-event sales report: article rows, optional revenue per payment method, and totals
 * summed from the rows.
 */
namespace EvteZo.Common.Reporting;

public record ReportRow(string Category, string Article, int QuantitySold, decimal Revenue);

public record PaymentRevenue(string Method, decimal Revenue);

public class EventReport
{
    public string EventName { get; set; } = null!;
    public DateOnly EventDate { get; set; }
    public IList<ReportRow> Rows { get; set; } = null!;
    public int OrderCount { get; set; }
    /// <summary>
    /// Both totals re-sum Rows on each read; for example, rows with 2 and 3 sold give 5. Rows
    /// starts null, so assign it before reading either total.
    /// </summary>
    public int TotalQuantity => Rows.Sum(r => r.QuantitySold);
    public decimal TotalRevenue => Rows.Sum(r => r.Revenue);
    public bool HasPaymentMethods { get; set; }
    public IList<PaymentRevenue> PaymentRevenues { get; set; } = [];
}
