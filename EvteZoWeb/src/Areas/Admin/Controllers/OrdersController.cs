/*
 * Admin view of one event's orders, shown 100 per page, with actions to mark an order paid, send a
 * receipt by mail and cancel. Each POST redirects to Index with the same eventId and page, so the
 * admin returns to the page they acted on. Messages reach the list through TempData, directly or
 * via Report.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class OrdersController(
    EventService events,
    OrderService orders,
    ReceiptService receipts,
    BoardService board,
    PaymentMethodService payments,
    CurrencyProvider currency) : AdminBaseController
{
    private const int PageSize = 100;

    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId, int page = 1)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev is null)
        {
            return NotFound();
        }

        currency.UseEvent(ev);
        // Pages below 1 are clamped to 1; there is no upper bound here, so a page past the end is
        // passed on unchanged.
        if (page < 1)
        {
            page = 1;
        }

        // Returns that page's orders and the total count, which the view can use to work out the
        // number of pages.
        var (items, total) = await orders.GetEventOrdersAsync(eventId, page, PageSize);
        return View(new EventOrdersViewModel
        {
            Event = ev,
            Orders = items,
            Page = page,
            PageSize = PageSize,
            TotalCount = total,
            PaymentMethods = await payments.GetCheckoutMethodsAsync(eventId)
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Pay(Guid id, Guid eventId, Guid? paymentMethodId, int page = 1)
    {
        var order = await orders.GetOrderAsync(id);
        // An order from another tenant or another event is treated as not found, so only orders of
        // this event can be marked paid from here.
        if (order is null || order.TenantId != TenantId || order.EventId != eventId)
        {
            return NotFound();
        }

        // paymentMethodId is optional and passed through unchanged, including null.
        await board.MarkPaidAsync(id, paymentMethodId);
        TempData["Success"] = $"Bestellung #{order.OrderNumber} wurde als bezahlt markiert.";
        return RedirectToAction(nameof(Index), new { eventId, page });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    [EnableRateLimiting("mail")]
    public async Task<IActionResult> SendReceipt(Guid id, Guid eventId, string recipient, int page = 1)
    {
        var result = await receipts.SendReceiptAsync(id, recipient);
        // recipient may be null; the null-conditional Trim keeps building the success text from
        // throwing.
        this.Report(result, $"Die Quittung wurde an {recipient?.Trim()} versendet.");
        return RedirectToAction(nameof(Index), new { eventId, page });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid id, Guid eventId, int page = 1)
    {
        // Errors from the service are joined with spaces into a single message.
        var result = await orders.AdminCancelOrderAsync(id);
        if (result.Succeeded)
        {
            TempData["Success"] = "Bestellung wurde storniert.";
        }
        else
        {
            TempData["Error"] = string.Join(" ", result.Errors);
        }

        return RedirectToAction(nameof(Index), new { eventId, page });
    }
}
