/*
 * Sends an HTML receipt by email for a paid, uncancelled order. SendReceiptAsync validates the
 * address and loads the order with its items, table, event and payment method. It checks the
 * tenant itself, loads the logo through LoadLogoAsync, renders the body with BuildReceiptHtml and
 * hands both to the email sender. The logo goes as an inline attachment whose content id matches
 * the img src built in BuildReceiptHtml. Validation and send failures come back as ServiceResult
 * messages.
 */
using System.Net;
using System.Text;
using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public class ReceiptService(ApplicationDbContext db, ITenantProvider tenantProvider, IEmailSender emailSender)
{
    public const string SubjectPrefix = "Quittung Bestellung #";
    public const string LogoContentId = "club-logo";

    public async Task<ServiceResult> SendReceiptAsync(Guid orderId, string recipient)
    {
        recipient = recipient?.Trim();
        if (string.IsNullOrWhiteSpace(recipient) || !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(recipient))
            return ServiceResult.Fail("Bitte eine gültige E-Mail-Adresse eingeben.");

        // IgnoreQueryFilters lifts any global filters, so tenant isolation rests on the explicit
        // TenantId check below.
        var order = await db.Orders.AsNoTracking().IgnoreQueryFilters()
            .Include(o => o.Items)
            .Include(o => o.Table)
            .Include(o => o.Event)
            .Include(o => o.PaymentMethod)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order is null)
            return ServiceResult.Fail("Bestellung nicht gefunden.");
        // With no current tenant the comparison is skipped. A foreign order gets the same message
        // as a missing one, so its existence is not revealed.
        if (tenantProvider.TenantId is { } tid && order.TenantId != tid)
            return ServiceResult.Fail("Bestellung nicht gefunden.");
        if (order.Status == OrderStatus.Cancelled)
            return ServiceResult.Fail("Für stornierte Bestellungen ist keine Quittung möglich.");
        if (!order.IsPaid)
            return ServiceResult.Fail("Eine Quittung ist erst nach der Bezahlung möglich.");

        // FirstAsync throws if the tenant row is absent.
        var tenant = await db.Tenants.AsNoTracking().FirstAsync(t => t.Id == order.TenantId);
        // The event's currency wins; the tenant's currency is used when the order has no event or
        // the event's currency is null.
        var currency = order.Event?.Currency ?? tenant.Currency;
        var logo = await LoadLogoAsync(tenant);
        // withLogo is true only when a logo was actually loaded, so the img tag never points at a
        // missing attachment.
        var html = BuildReceiptHtml(order, tenant.Name, currency, logo is not null);

        var result = await emailSender.SendWithResultAsync(
            recipient, $"{SubjectPrefix}{order.OrderNumber} – {tenant.Name}", html, logo);
        return result.Succeeded
            ? ServiceResult.Success()
            : ServiceResult.Fail("Die Quittung konnte nicht versendet werden: " + string.Join(" ", result.Errors));
    }

    /// <summary>
    /// Quittungs-Logo eines Clubs als CID-Inline-Anhang; null wenn nicht konfiguriert/abrufbar –
    /// dann geht die Quittung ohne Logo raus.
    /// </summary>
    private async Task<EmailInlineImage?> LoadLogoAsync(Tenant tenant)
    {
        if (!tenant.ShowLogoOnReceipt || !tenant.HasLogo)
            return null;
        // An empty stored image also yields null, even when HasLogo is set.
        var row = await db.TenantLogos.AsNoTracking().FirstOrDefaultAsync(l => l.TenantId == tenant.Id);
        return row is null || row.Data.Length == 0
            ? null
            : new EmailInlineImage(LogoContentId, row.Data, row.ContentType);
    }

    public static string BuildReceiptHtml(Order order, string clubName, string currency, bool withLogo = false)
    {
        string Money(decimal v) => MoneyFormat.Display(v);

        var sb = new StringBuilder();
        if (withLogo)
            sb.Append($"<p style='margin:0 0 .5em'><img src='cid:{LogoContentId}' alt='{Html(clubName)}' " +
                      "style='max-height:70px;max-width:220px' height='70' /></p>");
        sb.Append("<h2 style='margin-bottom:0'>Quittung</h2>");
        sb.Append($"<p style='margin-top:.2em'><strong>{Html(clubName)}</strong>");
        if (order.Event is not null)
            sb.Append($" – {Html(order.Event.Name)}");
        sb.Append("</p>");
        // ToLocalTime converts using the server's time zone, not the recipient's.
        sb.Append($"<p>Bestellung <strong>#{order.OrderNumber}</strong> vom {order.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}");
        if (order.Table is not null)
            sb.Append($" · {Html(order.Table.Label)}");
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
            sb.Append($" · {Html(order.CustomerName)}");
        sb.Append("</p>");

        sb.Append("<table style='border-collapse:collapse'>");
        foreach (var item in order.Items)
        {
            sb.Append("<tr>");
            sb.Append($"<td style='padding:2px 12px 2px 0'>{item.Quantity} × {Html(item.ArticleName)}</td>");
            // Line amount is quantity times unit price, e.g. 3 × 4.50 gives 13.50. The Total row
            // shows order.TotalAmount as stored, not a sum of these lines.
            sb.Append($"<td style='padding:2px 0;text-align:right'>{Money(item.Quantity * item.UnitPrice)}</td>");
            sb.Append("</tr>");
        }
        sb.Append("<tr><td style='padding:6px 12px 2px 0;border-top:1px solid #999'><strong>Total</strong></td>");
        sb.Append($"<td style='padding:6px 0 2px;border-top:1px solid #999;text-align:right'><strong>{Html(currency)} {Money(order.TotalAmount)}</strong></td></tr>");
        sb.Append("</table>");

        // The name is encoded here because it is concatenated before the interpolation below.
        var method = order.PaymentMethod is not null ? " (" + Html(order.PaymentMethod.Name) + ")" : string.Empty;
        sb.Append($"<p>Der Betrag wurde <strong>bezahlt</strong>{method}. Vielen Dank!</p>");
        return sb.ToString();
    }

    // Vereinsnamen/Beträge sind nutzergepflegten Texten zu entnehmen → HTML-kodieren.
    internal static string Html(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
