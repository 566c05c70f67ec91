/*
 * Runs a shared delivery-station device that authenticates only with a per-event QR token passed
 * as t on every request, with no login. Every action first calls AuthorizeAsync, which checks the
 * token for the delivery purpose and this event, switches the request to the event's tenant and
 * loads the open event. Actions that take an order id then also require that order to belong to
 * the same event. Page requests render views that carry the token along. Posting actions either
 * redirect back with TempData messages or return bare status codes.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal.Entities;
using EvteZo.Bll;
using EvteZo.Common.Security;
using EvteZo.Web.Infrastructure;
using EvteZo.Web.Models.Delivery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EvteZo.Web.Controllers
{
    /// <summary>
    /// Ausgabe-Board per QR: ein Token pro Veranstaltung, gültig für das gemeinsam genutzte Gerät.
    /// <para>Authentifizierung über den Token-Parameter <c>t</c>. Der Zugang ist auf den
    /// Mandanten der Veranstaltung begrenzt (<c>ResolveEventTenantAsync</c>). Kein Login.</para>
    /// </summary>
    [AllowAnonymous]
    [Route("d")]
    public class DeliveryAccessController : Controller
    {
        private readonly BoardService _board;
        private readonly OrderService _orders;
        private readonly PaymentMethodService _payments;
        private readonly CurrencyProvider _currency;
        private readonly IOptions<QrOptions> _qrOptions;

        public DeliveryAccessController(BoardService board, OrderService orders, PaymentMethodService payments, CurrencyProvider currency, IOptions<QrOptions> qrOptions)
        {
            _board = board;
            _orders = orders;
            _payments = payments;
            _currency = currency;
            _qrOptions = qrOptions;
        }

        /// <summary>
        /// Read from the options on every access and handed as the key to
        /// QrTokenHelper.ValidateScoped in AuthorizeAsync.
        /// </summary>
        private string Secret => _qrOptions.Value.Secret;

        [HttpGet("{eventId:guid}")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> Index(Guid eventId, string t)
        {
            // Page requests answer a failed check with the Invalid view, while the data and status
            // endpoints further down answer with 401 instead.
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            // The token goes to the view so its follow-up requests can pass t again; without it
            // every later call would fail AuthorizeAsync.
            ViewBag.Token = t;
            ViewBag.PaymentMethods = await _payments.GetCheckoutMethodsAsync(eventId);
            return View(ev);
        }

        /// <summary>
        /// Offene Deliverables der Veranstaltung als Partial-View.
        /// </summary>
        [HttpGet("{eventId:guid}/data")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> Data(Guid eventId, string t)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return Unauthorized();

            ViewBag.EventId = eventId;
            var units = await _board.GetDeliverablesAsync(eventId);
            // The view path is absolute because the partial lives under the Crew area rather than
            // beside this controller.
            return PartialView("/Areas/Crew/Views/Delivery/_DeliverablesList.cshtml", units);
        }

        // ─── Bestellung für einen Tisch erfassen ──
        // Token-Gate + Mandanten-Fencing; der Tisch wird über seine Nummer aufgelöst.

        [HttpGet("{eventId:guid}/new")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> NewOrder(Guid eventId, string t, string? table)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            // Items is the event's menu. TableInput prefills the table field, for example after a
            // failed post redirects back with table.
            var vm = new CrewNewOrderViewModel
            {
                EventId = eventId,
                EventName = ev.Name,
                Token = t,
                Items = await _orders.GetMenuAsync(eventId),
                TableInput = table
            };
            return View(vm);
        }

        [HttpPost("{eventId:guid}/new")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> NewOrder(Guid eventId, string t, string? table, IFormCollection form)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            // Die genannte Tischnummer auflösen — exakt wie erfasst.
            var resolved = await _orders.ResolveTableByLabelAsync(eventId, table);
            // Null means no table has exactly this label. The redirect keeps table so the form
            // shows the entered value again.
            if (resolved is null)
            {
                TempData["Error"] = $"Tisch '{table}' wurde nicht gefunden. Bitte die Tischnummer genau wie erfasst eingeben.";
                return RedirectToAction(nameof(NewOrder), new { eventId, t, table });
            }

            // Collects fields named qty_ followed by an article Guid. For example, qty_<guid>=3
            // stores 3 for that article, while a value of 0, a negative number, non-numeric text,
            // or a key whose suffix is not a Guid is dropped.
            var quantities = new Dictionary<Guid, int>();
            foreach (var key in form.Keys.Where(k => k.StartsWith("qty_", StringComparison.Ordinal)))
            {
                if (Guid.TryParse(key["qty_".Length..], out var articleId)
                    && int.TryParse(form[key], out var qty)
                    && qty > 0)
                {
                    quantities[articleId] = qty;
                }
            }

            // Bestellung ohne Bemerkung, Kundennamen und Besuchersitzung (von der Crew erfasst).
            var result = await _orders.PlaceOrderAsync(eventId, resolved.Id, quantities,
                note: null, customerName: null, visitorSessionId: null);
            // All errors are joined with spaces into one message, and the table is kept so the
            // crew can retry for the same table.
            if (!result.Succeeded)
            {
                TempData["Error"] = string.Join(" ", result.Errors);
                return RedirectToAction(nameof(NewOrder), new { eventId, t, table });
            }

            // Value is read only after Succeeded. The success redirect omits table, so the next
            // order starts with an empty table field.
            TempData["Success"] = $"Bestellung #{result.Value!.OrderNumber} für {resolved.Label} wurde erstellt.";
            return RedirectToAction(nameof(NewOrder), new { eventId, t });
        }

        [HttpPost("{eventId:guid}/delivered")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delivered(Guid eventId, string t, Guid orderId, Guid stationId)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return Unauthorized();

            var order = await _orders.GetOrderAsync(orderId);
            // The token is checked against eventId only, so an order from another event is refused
            // with the same 401 as a bad token.
            if (order == null || order.EventId != eventId) return Unauthorized();

            // Passes both ids to the board service; the caller gets only a bare 200 with no body.
            await _board.MarkStationDeliveredAsync(orderId, stationId);
            return Ok();
        }

        // ─── Ausgabe-seitige Zahlungsabwicklung ─
        // Token + Mandanten-Fencing; das Bezahlverfahren wählt der Helfer.

        [HttpPost("{eventId:guid}/paid")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Paid(Guid eventId, string t, Guid orderId, Guid? paymentMethodId)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return Unauthorized();

            var order = await _orders.GetOrderAsync(orderId);
            if (order == null || order.EventId != eventId) return Unauthorized();

            // paymentMethodId may be null and is passed through unchanged to MarkPaidAsync.
            await _board.MarkPaidAsync(orderId, paymentMethodId);
            return Ok();
        }

        // ─── Offene Posten — Liste ──────────────────────────

        [HttpGet("{eventId:guid}/payments")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> OpenPayments(Guid eventId, string t)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            var vm = new CrewOpenPaymentsViewModel
            {
                EventId = eventId,
                EventName = ev.Name,
                Token = t,
                Orders = await _board.GetUnpaidOrdersAsync(eventId),
                PaymentMethods = await _payments.GetCheckoutMethodsAsync(eventId),
                DeliveryTracked = !ev.SkipDeliveryTracking
            };
            return View(vm);
        }

        /// <summary>
        /// „Bezahlt“ auf einem offenen Posten — Token + Mandanten-Fencing, mit dem
        /// gewählten Bezahlverfahren.
        /// </summary>
        [HttpPost("{eventId:guid}/pay")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Pay(Guid eventId, string t, Guid orderId, Guid? paymentMethodId)
        {
            var ev = await AuthorizeAsync(eventId, t);
            // Unlike Paid, this form post answers failures with the Invalid view and success with
            // a redirect to the open-payments list that carries the token.
            if (ev is null) return View("Invalid");

            var order = await _orders.GetOrderAsync(orderId);
            if (order == null || order.EventId != eventId) return View("Invalid");

            await _board.MarkPaidAsync(orderId, paymentMethodId);
            TempData["Success"] = $"Bestellung #{order.OrderNumber} wurde als bezahlt markiert.";
            return RedirectToAction(nameof(OpenPayments), new { eventId, t });
        }

        // ─── Tischansicht ───────────────────────────────

        [HttpGet("{eventId:guid}/table")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> TableOrders(Guid eventId, string t, string? table)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            var vm = new CrewTableOrdersViewModel
            {
                EventId = eventId,
                EventName = ev.Name,
                Token = t,
                TableInput = table,
                Searched = !string.IsNullOrWhiteSpace(table),
                DeliveryTracked = !ev.SkipDeliveryTracking
            };

            // Null, empty or whitespace-only input counts as no search, so no table lookup is
            // made.
            if (vm.Searched)
            {
                var resolved = await _orders.ResolveTableByLabelAsync(eventId, table);
                // An unknown label leaves Table and Orders unset, so the view gets Searched true
                // with no table.
                if (resolved is not null)
                {
                    vm.Table = resolved;
                    vm.Orders = await _board.GetOpenTableOrdersAsync(eventId, resolved.Id);
                }
                // Nicht-Treffer bleibt leer.
            }
            return View(vm);
        }

        [HttpPost("{eventId:guid}/cancel")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Cancel(Guid eventId, string t, Guid orderId, string? table)
        {
            var ev = await AuthorizeAsync(eventId, t);
            if (ev is null) return View("Invalid");

            var order = await _orders.GetOrderAsync(orderId);
            if (order == null || order.EventId != eventId) return View("Invalid");

            // The result, success or error, is reported through Report before redirecting to the
            // table view for the same table.
            var result = await _orders.CancelOrderAsync(orderId);
            this.Report(result, successMessage: "Bestellung wurde storniert.");
            return RedirectToAction(nameof(TableOrders), new { eventId, t, table });
        }

        /// <summary>
        /// Token- und Zweckprüfung sowie Mandanten-Fencing: der Mandant der Veranstaltung
        /// wird für die Anfrage gesetzt. Liefert die offene Veranstaltung oder null.
        /// </summary>
        private async Task<Event?> AuthorizeAsync(Guid eventId, string? token)
        {
            // The token is validated for the purpose delivery and this eventId before any service
            // call; a token for another purpose or event fails here.
            if (!QrTokenHelper.ValidateScoped(token, "delivery", eventId, Secret))
                return null;

            var tenantId = await _board.ResolveEventTenantAsync(eventId);
            // A null tenant means the event id could not be resolved, and the method then returns
            // null as well.
            if (tenantId is null) return null;
            // The tenant is set on the request before the event is loaded, so GetOpenEventAsync
            // and every later service call in the action run after the switch.
            HttpContext.UseTenant(tenantId.Value);

            var ev = await _board.GetOpenEventAsync(eventId);
            // The currency provider is set from the event only when one was found; otherwise null
            // is returned and the caller rejects the request.
            if (ev != null) _currency.UseEvent(ev);
            return ev;
        }
    }
}
