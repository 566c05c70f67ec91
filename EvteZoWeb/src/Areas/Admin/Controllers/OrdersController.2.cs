/*
 * Admin order list for one event, paged 100 at a time, with POST actions to mark an order paid,
 * send its receipt and cancel it. Every POST redirects back to Index with the same eventId and
 * page, so the admin stays on the page they acted on. Index also loads the event's checkout
 * payment methods, which the view can offer when marking an order paid.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class OrdersController(
    EventService events,
    OrderService orders,
    ReceiptService receipts,
    BoardService board,
    PaymentMethodService payments) : AdminBaseController
{
    private const int PageSize = 100;

    public async Task<IActionResult> Index(Guid eventId, int page = 1)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev == null) return NotFound();
        // Page numbers below 1 are treated as 1. No upper bound is applied here.
        if (page < 1) page = 1;

        var (items, count) = await orders.GetEventOrdersAsync(eventId, page, PageSize);
        return View(new EventOrdersViewModel
        {
            Event = ev,
            Orders = items,
            Page = page,
            PageSize = PageSize,
            TotalCount = count,
            PaymentMethods = await payments.GetCheckoutMethodsAsync(eventId),
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Pay(Guid id, Guid eventId, Guid? paymentMethodId, int page = 1)
    {
        var order = await orders.GetOrderAsync(id);
        // The order must belong to the event in the route. An order of another event gives 404,
        // just like a missing one.
        if (order == null || order.EventId != eventId) return NotFound();
        await board.MarkPaidAsync(id, paymentMethodId);
        TempData["Success"] = $"Bestellung #{order.OrderNumber} wurde als bezahlt markiert.";
        return RedirectToAction(nameof(Index), new { eventId, page });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendReceipt(Guid id, Guid eventId, string recipient, int page = 1)
    {
        var result = await receipts.SendReceiptAsync(id, recipient);
        // recipient can be null after binding, hence the null-conditional Trim in the message.
        this.Report(result, $"Die Quittung wurde an {recipient?.Trim()} versendet.");
        return RedirectToAction(nameof(Index), new { eventId, page });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid id, Guid eventId, int page = 1)
    {
        var result = await orders.AdminCancelOrderAsync(id);
        // Service errors are joined into one message for the list page.
        if (result.Succeeded) TempData["Success"] = "Bestellung wurde storniert.";
        else TempData["Error"] = string.Join(" ", result.Errors);
        return RedirectToAction(nameof(Index), new { eventId, page });
    }
}
