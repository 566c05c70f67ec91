/*
 * Sends a receipt mail for a paid order. SendReceiptAsync first checks the recipient address, then
 * loads the order with its items, table, event and payment method. It checks the tenant,
 * cancellation and payment status, reads the tenant's name and currency, and renders the mail with
 * BuildReceiptHtml. Failures come back as ServiceResult messages, and a failed mail send is
 * reported with the sender's errors. BuildReceiptHtml is static and only formats the order data it
 * is given.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Text;
using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Quittung (E-Mail) für eine bezahlte Bestellung.
/// </summary>
public class ReceiptService
{
    private readonly ApplicationDbContext _db;
    private readonly ITenantProvider _tenantProvider;
    private readonly IEmailSender _emailSender;

    public ReceiptService(ApplicationDbContext db, ITenantProvider tenantProvider, IEmailSender emailSender)
    {
        _db = db;
        _tenantProvider = tenantProvider;
        _emailSender = emailSender;
    }

    /// <summary>
    /// Versendet die Quittung einer bezahlten Bestellung an eine beliebige Empfängeradresse.
    /// Prüft vor dem Versand Mandant, Statusregeln (stornierte Bestellungen werden nicht
    /// quittiert; nur bezahlte) sowie die Empfängeradresse.
    /// </summary>
    public async Task<ServiceResult> SendReceiptAsync(Guid orderId, string recipient)
    {
        // A null recipient stays null and then fails the whitespace check, so it never reaches the
        // address validator.
        recipient = recipient?.Trim();
        if (string.IsNullOrWhiteSpace(recipient) || !new EmailAddressAttribute().IsValid(recipient))
            return ServiceResult.Fail("Bitte eine gültige E-Mail-Adresse eingeben.");

        // IgnoreQueryFilters bypasses the context's global filters, so the tenant check below is
        // done by hand.
        var order = await _db.Orders
            .AsNoTracking().IgnoreQueryFilters()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Include(o => o.Event)
            .Include(o => o.PaymentMethod)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order is null)
            return ServiceResult.Fail("Bestellung nicht gefunden.");

        // The check applies only when a tenant is set, and a mismatch gives the same message as a
        // missing order.
        if (_tenantProvider.TenantId is { } tenantId && order.TenantId != tenantId)
            return ServiceResult.Fail("Bestellung nicht gefunden."); // Tenancy-safe: no cross-tenant leakage

        // Cancellation is checked before payment, so a cancelled unpaid order gets the
        // cancellation message.
        if (order.Status == OrderStatus.Cancelled)
            return ServiceResult.Fail("Für stornierte Bestellungen ist keine Quittung möglich.");

        if (!order.IsPaid)
            return ServiceResult.Fail("Eine Quittung ist erst nach der Bezahlung möglich.");

        // FirstAsync throws if no tenant row exists for the order.
        var tenant = await _db.Tenants.AsNoTracking().FirstAsync(t => t.Id == order.TenantId);
        var html = BuildReceiptHtml(order, tenant.Name, tenant.Currency);
        var result = await _emailSender.SendWithResultAsync(recipient, $"Quittung Bestellung #{order.OrderNumber} – {tenant.Name}", html);
        // The sender's error messages are joined with spaces into one message.
        return result.Succeeded
            ? ServiceResult.Success()
            : ServiceResult.Fail("Die Quittung konnte nicht versendet werden: "
                                 + string.Join(" ", result.Errors));
    }

    /// <summary>
    /// Baut den Quittungs-HTML-Inhalt.
    /// </summary>
    public static string BuildReceiptHtml(Order order, string clubName, string currency)
    {
        // Uses two decimals, invariant culture and no grouping: 12.5 becomes "12.50" and 1234
        // becomes "1234.00".
        string Money(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.Append("<h2 style='margin-bottom:0'>Quittung</h2>");
        // Every value taken from data goes through Html for HTML encoding, because the result is
        // sent as HTML mail.
        sb.Append($"<p style='margin-top:.2em'><strong>{Html(clubName)}</strong>");
        if (order.Event is not null)
            sb.Append($" – {Html(order.Event.Name)}");
        sb.Append("</p>");
        // The date is converted with the server's local time zone; numbers and dates need no
        // encoding.
        sb.Append($"<p>Bestellung <strong>#{order.OrderNumber}</strong> vom {order.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}");
        if (order.Table is not null)
            sb.Append($" · {Html(order.Table.Label)}");
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
            sb.Append($" · {Html(order.CustomerName)}");
        sb.Append("</p>");

        sb.Append("<table style='border-collapse:collapse'>");
        foreach (var i in order.Items)
        {
            sb.Append("<tr>");
            sb.Append($"<td style='padding:2px 12px 2px 0'>{i.Quantity} × {Html(i.ArticleName)}</td>");
            // The line amount is Quantity × UnitPrice, so 3 × 2.50 shows "7.50"; the total below
            // comes from TotalAmount, not from adding up these lines.
            sb.Append($"<td style='padding:2px 0;text-align:right'>{Money(i.Quantity * i.UnitPrice)}</td>");
            sb.Append("</tr>");
        }
        sb.Append("<tr><td style='padding:6px 12px 2px 0;border-top:1px solid #999'><strong>Total</strong></td>");
        sb.Append($"<td style='padding:6px 0 2px;border-top:1px solid #999;text-align:right'><strong>{Html(currency)} {Money(order.TotalAmount)}</strong></td></tr>");
        sb.Append("</table>");

        var method = order.PaymentMethod;
        // The method name in parentheses appears only when a payment method is loaded.
        sb.Append($"<p>Der Betrag wurde <strong>bezahlt</strong>{(method is null ? string.Empty : " (" + Html(method.Name) + ")")}. Vielen Dank!</p>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so missing values render blank.
    /// </summary>
    internal static string Html(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
