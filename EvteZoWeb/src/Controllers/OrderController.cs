/*
 * Serves the anonymous guest ordering flow that starts from a signed per-table link: showing the
 * menu, asking for a name, placing orders, following an order's status, mailing a receipt and
 * cancelling. Each action first loads the event and table, or the order, and checks the token t
 * against those ids with the configured QR secret. The menu, name, place and cancel actions also
 * require the event to be Open. The guest is identified by two per-event cookies, a session id and
 * a display name, so Menu and Place send the guest to the name page until a name cookie exists.
 * Every redirect carries t along so the next request can be checked again.
 */
using EvteZo.Bll.Services;
using EvteZo.Common.Security;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using EvteZo.Bll;
using EvteZo.Common.Enums;
using EvteZo.Web.Models.Visitor;

namespace EvteZo.Web.Controllers;

/// <summary>
/// Anonymous guest area, entered via the per-table QR link
/// <c>/o/{eventId}/{tableId}?t=SIGNATURE</c>.
/// </summary>
[AllowAnonymous]
[Route("o")]
public class OrderController : Controller
{
    private readonly OrderService _orders;
    private readonly ReceiptService _receipts;
    private readonly CurrencyProvider _currency;
    private readonly IOptions<QrOptions> _qrOptions;

    public OrderController(OrderService orders, ReceiptService receipts, CurrencyProvider currency,
        IOptions<QrOptions> qrOptions)
    {
        _orders = orders;
        _receipts = receipts;
        _currency = currency;
        _qrOptions = qrOptions;
    }

    /// <summary>
    /// Read from the options on each access; this one secret signs every table link checked below.
    /// </summary>
    private string Secret => _qrOptions.Value.Secret;

    /// <summary>Menu for one event + table. The QR signature authenticates the guest.</summary>
    [HttpGet("{eventId:guid}/{tableId:guid}")]
    public async Task<IActionResult> Menu(Guid eventId, Guid tableId, string? t)
    {
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        // The signature must match both ids and the event must be Open; either failure shows
        // the same Invalid view, so a guest cannot tell a bad token from a stopped event.
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event))
            return View("Invalid");

        // Tenant and currency are only selected after the link has passed both checks.
        HttpContext.UseTenant(context.Value.Event.TenantId);
        _currency.UseEvent(context.Value.Event);

        // Because this runs before the name check, a first visit already gets its session cookie
        // along with the redirect to the name page.
        var sessionId = GetOrCreateSessionId(eventId);
        var name = GetName(eventId);

        // A missing or whitespace-only name counts as no name; t is kept in the redirect so Name
        // can validate the link again.
        if (string.IsNullOrWhiteSpace(name))
            return RedirectToAction(nameof(Name), new { eventId, tableId, t });

        var model = new VisitorMenuViewModel
        {
            Event = context.Value.Event,
            Table = context.Value.Table,
            Token = t!,
            CustomerName = name,
            Items = await _orders.GetMenuAsync(eventId),
            PriorOrders = await _orders.GetSessionOrdersAsync(eventId, sessionId)
        };

        return View(model);
    }

    /// <summary>Asks the guest to enter a name before ordering.</summary>
    [HttpGet("{eventId:guid}/{tableId:guid}/name")]
    public async Task<IActionResult> Name(Guid eventId, Guid tableId, string? t)
    {
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event))
            return View("Invalid");

        HttpContext.UseTenant(context.Value.Event.TenantId);

        return View(new VisitorNameViewModel
        {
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
    public async Task<IActionResult> Name(VisitorNameViewModel model)
    {
        // The ids and token come from the posted model rather than the route, and they are checked
        // again before any cookie is written.
        var context = await _orders.ResolveContextAsync(model.EventId, model.TableId);
        if (context is null || !IsTokenValid(model.Token, model.EventId, model.TableId, context.Value.Event))
            return View("Invalid");

        if (!ModelState.IsValid)
        {
            // The display fields are filled from the loaded context before the form is shown
            // again.
            model.EventName = context.Value.Event.Name;
            model.TableLabel = context.Value.Table.Label;
            return View(model);
        }

        // Makes sure the session cookie exists next to the name cookie before the guest reaches
        // the menu.
        GetOrCreateSessionId(model.EventId);
        // SetName trims the name before storing it.
        SetName(model.EventId, model.Name);

        return RedirectToAction(nameof(Menu), new { model.EventId, model.TableId, t = model.Token });
    }

    [HttpPost("{eventId:guid}/{tableId:guid}/order")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Place(Guid eventId, Guid tableId, string? t, string? note, IFormCollection form)
    {
        var context = await _orders.ResolveContextAsync(eventId, tableId);
        if (context is null || !IsTokenValid(t, eventId, tableId, context.Value.Event))
            return View("Invalid");

        HttpContext.UseTenant(context.Value.Event.TenantId);

        var name = GetName(eventId);
        if (string.IsNullOrWhiteSpace(name))
            return RedirectToAction(nameof(Name), new { eventId, tableId, t });

        var sessionId = GetOrCreateSessionId(eventId);
        var quantities = new Dictionary<Guid, int>();
        // Each quantity arrives as a form field named qty_ followed by an article id. For example,
        // qty_{id}=3 becomes quantities[id] = 3. Keys without a parsable id, and values that are
        // not integers or are zero or negative, are skipped. If two keys parse to the same id, the
        // later one wins.
        foreach (var key in form.Keys.Where(k => k.StartsWith("qty_", StringComparison.Ordinal)))
        {
            if (Guid.TryParse(key[4..], out var articleId) &&
                int.TryParse(form[key], out var qty) && qty > 0)
            {
                quantities[articleId] = qty;
            }
        }

        // The dictionary is passed on as built, even when it is empty.
        var result = await _orders.PlaceOrderAsync(eventId, tableId, quantities, note, name, sessionId);
        if (!result.Succeeded)
        {
            // All errors are joined into one message and the guest goes back to the menu with the
            // same token.
            TempData["Error"] = string.Join(" ", result.Errors);
            return RedirectToAction(nameof(Menu), new { eventId, tableId, t });
        }

        // The status route has no event or table ids, so t is passed on and checked against the
        // ids stored on the order.
        return RedirectToAction(nameof(Status), new { orderId = result.Value!.Id, t });
    }

    /// <summary>Live view of one order; refreshed via the JSON endpoint below.</summary>
    [HttpGet("status/{orderId:guid}")]
    public async Task<IActionResult> Status(Guid orderId, string? t)
    {
        var order = await _orders.GetOrderAsync(orderId);
        // The token must match the event and table stored on this order, so a link for another
        // table cannot open it.
        if (order is null || !QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret))
            return View("Invalid");

        HttpContext.UseTenant(order.TenantId);
        _currency.UseEvent(order.Event.Currency);
        // Kept for the view so it can pass the token on to the status polling and form requests.
        ViewBag.OrderToken = t;
        return View(order);
    }

    [HttpGet("status/{orderId:guid}/state")]
    public async Task<IActionResult> StatusState(Guid orderId, string? t)
    {
        var order = await _orders.GetOrderAsync(orderId);
        // For this JSON endpoint a missing order and a bad token get distinct status codes instead
        // of the Invalid view.
        if (order is null)
            return NotFound();
        if (!QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret))
            return Unauthorized();

        // If the event skips delivery tracking, deliveredItemIds is always an empty list.
        var tracksDelivery = !order.Event.SkipDeliveryTracking;
        return Json(new
        {
            status = order.Status.ToString(),
            order.IsPaid,
            partiallyDelivered = OrderService.IsPartiallyDelivered(order, tracksDelivery),
            deliveredItemIds = tracksDelivery
                ? order.Items.Where(i => i.IsDelivered).Select(i => i.Id.ToString()).ToList()
                : new List<string>()
        });
    }

    [HttpPost("status/{orderId:guid}/receipt")]
    [ValidateAntiForgeryToken]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("receipt")]
    public async Task<IActionResult> Receipt(Guid orderId, string? t, string recipient)
    {
        var order = await _orders.GetOrderAsync(orderId);
        if (order is null || !QrTokenHelper.Validate(t, order.EventId, order.TableId, Secret))
            return View("Invalid");

        HttpContext.UseTenant(order.TenantId);

        // Sending only needs a token that matches the order; it does not check whether the event
        // is Open.
        var result = await _receipts.SendReceiptAsync(orderId, recipient);
        // The trimmed recipient only appears in the success text handed to Report with the result.
        this.Report(result, $"Die Quittung wurde an {recipient?.Trim()} versendet.");
        return RedirectToAction(nameof(Status), new { orderId, t });
    }

    /// <summary>
    /// Guest-initiated cancel (see <see cref="OrderService.CancelOrderAsync"/>).
    /// </summary>
    [HttpPost("cancel/{orderId:guid}")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid orderId, string? t)
    {
        var order = await _orders.GetOrderAsync(orderId);
        if (order is null)
            return View("Invalid");

        HttpContext.UseTenant(order.TenantId);

        var context = await _orders.ResolveContextAsync(order.EventId, order.TableId);
        // Unlike Status, cancelling also requires the event to still be Open, through
        // IsTokenValid.
        if (context is null || !IsTokenValid(t, order.EventId, order.TableId, context.Value.Event))
            return View("Invalid");

        // Whether the order can still be cancelled is left to CancelOrderAsync; its errors are
        // shown on the status page through TempData.
        var result = await _orders.CancelOrderAsync(orderId);
        if (!result.Succeeded)
            TempData["Error"] = string.Join(" ", result.Errors);

        return RedirectToAction(nameof(Status), new { orderId, t });
    }

    /// <summary>
    /// A valid signature alone is not enough, because the event must also be Open.
    /// </summary>
    private bool IsTokenValid(string? token, Guid eventId, Guid tableId, Dal.Entities.Event ev)
    {
        // Both the signature and the event status must pass; a valid link for a closed event fails
        // here.
        return QrTokenHelper.Validate(token, eventId, tableId, Secret) && ev.Status == EventStatus.Open;
    }

    private Guid GetOrCreateSessionId(Guid eventId)
    {
        var cookieName = VisitorCookies.Session(eventId);
        // A missing cookie, or one that does not parse as a Guid, leads to a fresh id that is
        // written back under the same per-event name.
        if (Request.Cookies.TryGetValue(cookieName, out var existing) &&
            Guid.TryParse(existing, out var sessionId))
        {
            return sessionId;
        }

        sessionId = Guid.NewGuid();
        Response.Cookies.Append(cookieName, sessionId.ToString(), CookieOptions());
        return sessionId;
    }

    private string? GetName(Guid eventId)
    {
        // Yields null when the cookie is absent; callers treat null and whitespace alike.
        Request.Cookies.TryGetValue(VisitorCookies.Name(eventId), out var name);
        return name;
    }

    private void SetName(Guid eventId, string name)
    {
        Response.Cookies.Append(VisitorCookies.Name(eventId), name.Trim(), CookieOptions());
    }

    /// <summary>
    /// Cookies expire two days after they are written. A reused session cookie is not rewritten, so
    /// its expiry is not extended. Secure is set only on HTTPS requests.
    /// </summary>
    private CookieOptions CookieOptions() => new()
    {
        Expires = DateTimeOffset.UtcNow.AddDays(2),
        IsEssential = true,
        HttpOnly = true,
        SameSite = SameSiteMode.Lax,
        Secure = Request.IsHttps
    };
}
