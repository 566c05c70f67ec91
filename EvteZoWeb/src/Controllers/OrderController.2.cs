/*
 * Runs the anonymous ordering flow reached from a table QR code: the visitor enters a name, sees
 * the event menu, places an order and then follows, gets a receipt for, or cancels it on a status
 * page. Actions that take an event and table resolve them through OrderService and accept the
 * token t only if it matches both ids under the configured QR secret and the event is active.
 * Actions keyed by an order id load the order first and validate the token against its stored
 * event and table. Visitor identity lives only in two per-event cookies, a session id and a
 * display name, and t is carried through every redirect.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Visitor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EvteZo.Web.Controllers;

[AllowAnonymous]
[Route("o")]
public class OrderController : Controller {
    private readonly OrderService _orders;
    private readonly ReceiptService _receipts;
    private readonly IOptions<QrOptions> _qrOptions;

    public OrderController(OrderService orders, ReceiptService receipts, IOptions<QrOptions> qrOptions) {
        _orders = orders;
        _receipts = receipts;
        _qrOptions = qrOptions;
    }

    /// <summary>
    /// Read from the options value on each access, so every action validates tokens against the
    /// same configured secret.
    /// </summary>
    private string Secret => _qrOptions.Value.Secret;

    /// <summary>
    /// Einstieg nach dem QR-Scan: /o/{eventId}/{tableId}. Ohne Namen leitet der Browser auf die Eingabe,
    /// mit Namen auf die Speisekarte - so ergibt sich der Ablauf: Name eingeben -> bestellen.
    /// </summary>
    [HttpGet("{eventId:guid}/{tableId:guid}")]
    public async Task<IActionResult> Menu(Guid eventId, Guid tableId, string? t) {
        // A null context, a bad token and an inactive event all lead to the same Invalid view, so
        // the visitor cannot tell which check failed.
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event)) {
            return View("Invalid");
        }

        var (ev, table) = context.Value;
        HttpContext.UseTenant(ev.TenantId);

        // Created before the name check, so the session cookie already exists when the visitor is
        // sent to the name form.
        var sessionId = GetOrCreateSessionId(eventId);
        var name = GetName(eventId);
        if (string.IsNullOrWhiteSpace(name)) {
            // The token is passed on so the name form and its POST can validate it again.
            return RedirectToAction(nameof(Name), new { eventId, tableId, t });
        }

        // The null-forgiving t! relies on the token check above having accepted t; the model
        // carries it so the order form can post it back.
        var model = new VisitorMenuViewModel {
            Event = ev,
            Table = table,
            Token = t!,
            CustomerName = name,
            Items = await _orders.GetMenuAsync(eventId),
            PriorOrders = await _orders.GetSessionOrdersAsync(eventId, sessionId)
        };
        return View(model);
    }

    [HttpGet("{eventId:guid}/{tableId:guid}/name")]
    public async Task<IActionResult> Name(Guid eventId, Guid tableId, string? t) {
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event)) {
            return View("Invalid");
        }

        HttpContext.UseTenant(context.Value.Event.TenantId);
        // Prefills the form with the name already stored for this event, so a returning visitor
        // can change it.
        return View(new VisitorNameViewModel {
            EventId = eventId,
            TableId = tableId,
            Token = t!,
            EventName = context.Value.Event.Name,
            TableLabel = context.Value.Table.Label,
            Name = GetName(eventId) ?? string.Empty
        });
    }

    [HttpPost("{eventId:guid}/{tableId:guid}/name")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Name(VisitorNameViewModel model) {
        var context = await _orders.ResolveContextAsync(model.EventId, model.TableId);
        // The posted event, table and token are checked again exactly as in the GET actions.
        if (context is null || !IsTokenValid(model.Token, model.EventId, model.TableId, context.Value.Event)) {
            return View("Invalid");
        }

        // Event name and table label are not part of the posted values, so they are reloaded from
        // the context only when the form is shown again with errors.
        if (!ModelState.IsValid) {
            model.EventName = context.Value.Event.Name;
            model.TableLabel = context.Value.Table.Label;
            return View(model);
        }

        // Ensures a session cookie exists even if the visitor reached this form without opening
        // the menu; the returned id is not needed here.
        GetOrCreateSessionId(model.EventId);
        SetName(model.EventId, model.Name);
        return RedirectToAction(nameof(Menu), new { eventId = model.EventId, tableId = model.TableId, t = model.Token });
    }

    [HttpPost("{eventId:guid}/{tableId:guid}/order")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Place(Guid eventId, Guid tableId, string? t, string? note, IFormCollection form) {
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event)) {
            return View("Invalid");
        }

        HttpContext.UseTenant(context.Value.Event.TenantId);
        var name = GetName(eventId);
        if (string.IsNullOrWhiteSpace(name)) {
            return RedirectToAction(nameof(Name), new { eventId, tableId, t });
        }

        var sessionId = GetOrCreateSessionId(eventId);

        // Mengen kommen als Formularfelder "qty_{articleId}".
        var quantities = new Dictionary<Guid, int>();
        // Ordinal prefix match; key[4..] strips the four-character prefix. Example: qty_<article
        // guid> = 2 becomes quantities[guid] = 2, while a suffix that is not a guid, a value that
        // is not an int, or a quantity of zero or less is skipped without error.
        foreach (var key in form.Keys.Where(k => k.StartsWith("qty_", StringComparison.Ordinal))) {
            if (Guid.TryParse(key[4..], out var articleId) && int.TryParse(form[key], out var qty) && qty > 0) {
                // Indexer assignment, so two keys whose suffixes parse to the same guid overwrite
                // each other instead of throwing.
                quantities[articleId] = qty;
            }
        }

        // On failure the service errors are joined into one TempData message, which is shown after
        // redirecting back to the menu.
        var result = await _orders.PlaceOrderAsync(eventId, tableId, quantities, note, name, sessionId);
        if (!result.Succeeded) {
            TempData["Error"] = string.Join(" ", result.Errors);
            return RedirectToAction(nameof(Menu), new { eventId, tableId, t });
        }

        // Only the order id and token travel on; Status reads event and table from the stored
        // order.
        return RedirectToAction(nameof(Status), new { orderId = result.Value!.Id, t });
    }

    [HttpGet("status/{orderId:guid}")]
    public async Task<IActionResult> Status(Guid orderId, string? t) {
        var order = await _orders.GetOrderAsync(orderId);
        // The token is checked against the order's own event and table, so a token for one table
        // does not open orders placed at another.
        if (order is null || !QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret)) {
            return View("Invalid");
        }

        HttpContext.UseTenant(order.TenantId);
        // The token is handed to the view so it is available for the page's further requests.
        ViewBag.OrderToken = t;
        return View(order);
    }

    /// <summary>Status-Polling der Bestellstatus-Seite: aktueller Status, bezahlt-Flag und gelieferte Positionen.</summary>
    [HttpGet("status/{orderId:guid}/state")]
    public async Task<IActionResult> StatusState(Guid orderId, string? t) {
        // Unlike the page actions this one answers with status codes, 404 for an unknown order and
        // 401 for a bad token, and returns JSON.
        var order = await _orders.GetOrderAsync(orderId);
        if (order is null) {
            return NotFound();
        }

        if (!QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret)) {
            return Unauthorized();
        }

        // Example: with item A delivered and B still open, deliveredItemIds holds only A's id as a
        // string; partiallyDelivered is decided by OrderService.IsPartiallyDelivered.
        return Json(new {
            status = order.Status.ToString(),
            isPaid = order.IsPaid,
            partiallyDelivered = OrderService.IsPartiallyDelivered(order),
            deliveredItemIds = order.Items.Where(i => i.IsDelivered).Select(i => i.Id.ToString()).ToList()
        });
    }

    [HttpPost("status/{orderId:guid}/receipt")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Receipt(Guid orderId, string? t, string? recipient) {
        var order = await _orders.GetOrderAsync(orderId);
        if (order is null || !QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret)) {
            return View("Invalid");
        }

        HttpContext.UseTenant(order.TenantId);
        var result = await _receipts.SendReceiptAsync(orderId, recipient);
        // Report receives the result together with a success message naming the trimmed recipient;
        // the visitor returns to the status page either way.
        this.Report(result, $"Die Quittung wurde an {recipient?.Trim()} versendet.");
        return RedirectToAction(nameof(Status), new { orderId, t });
    }

    /// <summary>Storno-Anfrage des Gastes.</summary>
    [HttpPost("cancel/{orderId:guid}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid orderId, string? t) {
        var order = await _orders.GetOrderAsync(orderId);
        if (order is null) {
            return View("Invalid");
        }

        HttpContext.UseTenant(order.TenantId);
        // The event is resolved again so the check includes the active-event rule, which Status
        // and Receipt do not apply.
        var context = await _orders.ResolveContextAsync(order.EventId, order.TableId);
        if (context is null || !IsTokenValid(t, order.EventId, order.TableId, context.Value.Event)) {
            return View("Invalid");
        }

        var result = await _orders.CancelOrderAsync(orderId);
        // A refused cancellation only leaves an error in TempData; both outcomes land back on the
        // status page.
        if (!result.Succeeded) {
            TempData["Error"] = string.Join(" ", result.Errors);
        }

        return RedirectToAction(nameof(Status), new { orderId, t });
    }

    /// <summary>
    /// Der Besuch ist an ein gültiges Token UND ein aktives Event gebunden.
    /// </summary>
    private bool IsTokenValid(string? token, Guid eventId, Guid tableId, Event ev) =>
        QrTokenHelper.Validate(token, eventId, tableId, Secret) && ev.Status == Common.Enums.EventStatus.Active;

    /// <summary>SessionId am Event-Cookie; wird beim ersten Öffnen des Menüs angelegt.</summary>
    private Guid GetOrCreateSessionId(Guid eventId) {
        // Cookie names depend on the event, so each event gets its own session id and name.
        var key = VisitorCookies.Session(eventId);
        if (Request.Cookies.TryGetValue(key, out var value) && Guid.TryParse(value, out var id)) {
            return id;
        }

        // A missing or malformed cookie value is replaced by a new guid written to the response.
        id = Guid.NewGuid();
        Response.Cookies.Append(key, id.ToString(), CookieOptions());
        return id;
    }

    private string? GetName(Guid eventId) =>
        Request.Cookies.TryGetValue(VisitorCookies.Name(eventId), out var name) ? name : null;

    private void SetName(Guid eventId, string name) =>
        Response.Cookies.Append(VisitorCookies.Name(eventId), name.Trim(), CookieOptions());

    /// <summary>
    /// Each write sets expiry two days ahead; cookies are hidden from scripts, marked Secure only
    /// when the request came over HTTPS, and Lax lets them travel on top-level navigation such as
    /// opening the QR link.
    /// </summary>
    private CookieOptions CookieOptions() => new() {
        Expires = DateTimeOffset.UtcNow.AddDays(2),
        IsEssential = true,
        HttpOnly = true,
        SameSite = SameSiteMode.Lax,
        Secure = Request.IsHttps
    };
}
