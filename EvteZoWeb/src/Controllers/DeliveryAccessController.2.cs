/*
 * Serves the token-only Ausgabe pages and their board actions under the /d route, each keyed by an
 * event id in the path and a token in the query value t. Every action first calls AuthorizeAsync,
 * which checks the token for that event, switches tenant context and loads the event. Actions that
 * take an order id also reject orders of another event. Data, Delivered and Paid answer with a
 * status code or a fragment. The page actions answer with the Invalid view, or redirect back with
 * a TempData message and t kept in the route values, so the next request passes the gate again.
 */
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Delivery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EvteZo.Web.Controllers;

/// <summary>
/// The standalone Ausgabe staff page (/d/{eventId}?t=...). It opens with only the Ausgabe token — no
/// org/event slug and no login — and, since that token is limited to its board actions, it is where
/// those actions work from. Tenant context is set from the event itself once the token checks out.
/// </summary>
[AllowAnonymous]
[Route("d")]
public class DeliveryAccessController : Controller
{
    private readonly BoardService _board;
    private readonly OrderService _orders;
    private readonly PaymentMethodService _payments;
    private readonly IOptions<QrOptions> _qrOptions;

    public DeliveryAccessController(
        BoardService board, OrderService orders, PaymentMethodService payments, IOptions<QrOptions> qrOptions)
    {
        _board = board;
        _orders = orders;
        _payments = payments;
        _qrOptions = qrOptions;
    }

    /// <summary>
    /// The signing secret for scoped tokens, read from the options on each use.
    /// </summary>
    private string Secret => _qrOptions.Value.Secret;

    [HttpGet("{eventId:guid}")]
    public async Task<IActionResult> Index(Guid eventId, string? t)
    {
        var evt = await AuthorizeAsync(eventId, t);
        if (evt is null)
            return View("Invalid");

        // The view gets the token because every later request from the page must send t again.
        ViewBag.Token = t;
        ViewBag.PaymentMethods = await _payments.GetCheckoutMethodsAsync(eventId);
        return View(evt);
    }

    /// <summary>Deliverable list as an HTML fragment, polled by the page. Same token gate as payment.</summary>
    [HttpGet("{eventId:guid}/data")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid eventId, string? t)
    {
        // A bare Unauthorized rather than the Invalid view, because the caller is the page's poll,
        // not a navigation.
        if (await AuthorizeAsync(eventId, t) is null)
            return Unauthorized();

        ViewBag.EventId = eventId;
        var units = await _board.GetDeliverablesAsync(eventId);

        // Shared with the Crew-area board — one view, same behaviour on both.
        return PartialView("/Areas/Crew/Views/Delivery/_DeliverablesList.cshtml", units);
    }

    [HttpPost("{eventId:guid}/delivered")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delivered(Guid eventId, string? t, Guid orderId, Guid stationId)
    {
        if (await AuthorizeAsync(eventId, t) is null)
            return Unauthorized();
        // The token only grants rights on eventId, so the order must belong to that same event; a
        // missing order and a foreign order both answer Unauthorized.
        if (await _orders.GetOrderAsync(orderId) is not { } order || order.EventId != eventId)
            return Unauthorized();      // never let the token reach outside its own event

        await _board.MarkStationDeliveredAsync(orderId, stationId);
        return Ok();
    }

    [HttpPost("{eventId:guid}/paid")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Paid(Guid eventId, string? t, Guid orderId, Guid? paymentMethodId)
    {
        if (await AuthorizeAsync(eventId, t) is null)
            return Unauthorized();
        if (await _orders.GetOrderAsync(orderId) is not { } order || order.EventId != eventId)
            return Unauthorized();

        await _board.MarkPaidAsync(orderId, paymentMethodId);
        return Ok();
    }

    // ----- Neue Bestellung (host enters the order) -----

    [HttpGet("{eventId:guid}/new")]
    public async Task<IActionResult> NewOrder(Guid eventId, string? t, string? table)
    {
        if (await AuthorizeAsync(eventId, t) is not { } evt)
            return View("Invalid");

        // TableInput refills the table field, for example after a failed post redirects back with
        // table.
        var vm = new CrewNewOrderViewModel
        {
            EventId = eventId,
            EventName = evt.Name,
            Token = t,
            Items = await _orders.GetMenuAsync(eventId),
            TableInput = table
        };
        return View(vm);
    }

    [HttpPost("{eventId:guid}/new")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> NewOrder(Guid eventId, string? t, string? table, IFormCollection form)
    {
        if (await AuthorizeAsync(eventId, t) is not { } evt)
            return View("Invalid");

        // The typed table must match a label recorded for this event; if none matches, the host is
        // sent back with the typed value kept.
        if (await _orders.ResolveTableByLabelAsync(eventId, table!) is not { } resolved)
        {
            TempData["Error"] = $"Tisch '{table}' wurde nicht gefunden. Bitte die Tischnummer genau wie erfasst eingeben.";
            return RedirectToAction(nameof(NewOrder), new { eventId, t, table });
        }

        // Form fields named "qty_" plus an article id carry the amounts. For example, "qty_<guid>"
        // = "2" stores 2 for that article, while values such as "0", "-3" or "abc" and keys whose
        // rest is not a Guid are skipped.
        var quantities = new Dictionary<Guid, int>();
        foreach (var key in form.Keys.Where(k => k.StartsWith("qty_", StringComparison.Ordinal)))
        {
            if (Guid.TryParse(key[4..], out var articleId)
                && int.TryParse(form[key], out var qty) && qty > 0)
                quantities[articleId] = qty;
        }

        // The resolved table's Id and Label are used rather than the raw typed text.
        var result = await _orders.PlaceOrderAsync(eventId, resolved.Id, quantities, null, resolved.Label);
        if (!result.Succeeded)
        {
            // All service errors are joined into one message, which survives the redirect through
            // TempData.
            TempData["Error"] = string.Join(" ", result.Errors);
            return RedirectToAction(nameof(NewOrder), new { eventId, t, table });
        }

        TempData["Success"] = $"Bestellung #{result.Value!.OrderNumber} für {resolved.Label} wurde erstellt.";
        // The success redirect leaves out table, so the next order starts with an empty table
        // field.
        return RedirectToAction(nameof(NewOrder), new { eventId, t });
    }

    // ----- Offene Zahlungen (host collects cash / confirms a payment) -----

    [HttpGet("{eventId:guid}/payments")]
    public async Task<IActionResult> OpenPayments(Guid eventId, string? t)
    {
        if (await AuthorizeAsync(eventId, t) is not { } evt)
            return View("Invalid");

        var vm = new CrewOpenPaymentsViewModel
        {
            EventId = eventId,
            EventName = evt.Name,
            Token = t,
            Orders = await _board.GetUnpaidOrdersAsync(eventId),
            PaymentMethods = await _payments.GetCheckoutMethodsAsync(eventId)
        };
        return View(vm);
    }

    [HttpPost("{eventId:guid}/pay")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Pay(Guid eventId, string? t, Guid orderId, Guid? paymentMethodId)
    {
        // Unlike Paid, this is a form post from the open-payments page, so failures show the
        // Invalid view rather than a status code.
        if (await AuthorizeAsync(eventId, t) is null)
            return View("Invalid");
        if (await _orders.GetOrderAsync(orderId) is not { } order || order.EventId != eventId)
            return View("Invalid");

        await _board.MarkPaidAsync(orderId, paymentMethodId);
        // The order loaded for the event check also supplies the number shown in the confirmation.
        TempData["Success"] = $"Bestellung #{order.OrderNumber} wurde als bezahlt markiert.";
        return RedirectToAction(nameof(OpenPayments), new { eventId, t });
    }

    // ----- Tisch-Verwaltung (a table's remaining ordered, still-cancellable items) -----

    [HttpGet("{eventId:guid}/table")]
    public async Task<IActionResult> TableOrders(Guid eventId, string? t, string? table)
    {
        if (await AuthorizeAsync(eventId, t) is not { } evt)
            return View("Invalid");

        var vm = new CrewTableOrdersViewModel
        {
            EventId = eventId,
            EventName = evt.Name,
            Token = t,
            TableInput = table,
            Searched = !string.IsNullOrWhiteSpace(table)
        };

        // Only a non-blank search is resolved. An unknown label leaves Table and Orders as
        // initialized while Searched stays true, so the view can tell "not found" from "not
        // searched yet".
        if (vm.Searched && await _orders.ResolveTableByLabelAsync(eventId, table!) is { } resolved)
        {
            vm.Table = resolved;
            vm.Orders = await _board.GetOpenTableOrdersAsync(eventId, resolved.Id);
        }

        return View(vm);
    }

    [HttpPost("{eventId:guid}/cancel")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid eventId, string? t, Guid orderId, string? table)
    {
        if (await AuthorizeAsync(eventId, t) is null)
            return View("Invalid");
        if (await _orders.GetOrderAsync(orderId) is not { } order || order.EventId != eventId)
            return View("Invalid");

        var result = await _orders.CancelOrderAsync(orderId);
        this.Report(result, success: "Bestellung wurde storniert.");
        // table is passed back so the same table's list is shown again after cancelling.
        return RedirectToAction(nameof(TableOrders), new { eventId, t, table });
    }

    /// <summary>Validate the scoped token, then point tenant context at the event's org — the token only
    /// carries an event id, since an Ausgabe link never includes the org slug.</summary>
    private async Task<Event?> AuthorizeAsync(Guid eventId, string? token)
    {
        // The token is checked against the "delivery" scope and this event id with the configured
        // secret before any database call.
        if (!QrTokenHelper.ValidateScoped(token, "delivery", eventId, Secret))
            return null;

        // An event with no resolvable tenant ends the check with null, the same as a bad token.
        if (await _board.ResolveEventTenantAsync(eventId) is not { } tenantId)
            return null;

        // Tenant context is switched before the event is loaded, so GetOpenEventAsync runs after
        // it is set; a null from that call also makes every caller treat the request as invalid.
        HttpContext.UseTenant(tenantId);
        return await _board.GetOpenEventAsync(eventId);
    }
}
