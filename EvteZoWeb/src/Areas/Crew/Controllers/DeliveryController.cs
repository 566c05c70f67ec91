using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

/// <summary>
/// Delivery crew: choose an open event, deliver ready items to their guests and record the
/// payment.
/// </summary>
public class DeliveryController : CrewBaseController
{
    private readonly BoardService _board;
    private readonly PaymentMethodService _payments;
    private readonly CurrencyProvider _currency;

    public DeliveryController(BoardService board, PaymentMethodService payments, CurrencyProvider currency)
    {
        _board = board;
        _payments = payments;
        _currency = currency;
    }

    /// <summary>Open events of the tenant — the user picks the one to deliver for.</summary>
    public async Task<IActionResult> Index()
    {
        var events = await _board.GetOpenEventsAsync();
        return View(events);
    }

    /// <summary>Delivery screen of one event.</summary>
    public async Task<IActionResult> Event(Guid id)
    {
        // Looking up only among open events means a closed event, or one of another club, gives
        // 404.
        var openEvents = await _board.GetOpenEventsAsync();
        var ev = openEvents.FirstOrDefault(e => e.Id == id);
        if (ev == null)
            return NotFound();

        _currency.UseEvent(ev);
        ViewBag.Event = ev;
        // Only the methods offered at checkout for this event are shown.
        ViewBag.PaymentMethods = await _payments.GetCheckoutMethodsAsync(id);
        return View();
    }

    /// <summary>Orders ready to deliver of the event (polled partial view).</summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid id)
    {
        var ev = await _board.GetOpenEventAsync(id);
        if (ev == null)
            return NotFound();

        // Loaded by id here because only the id is at hand for the polled list.
        await _currency.UseEventAsync(id);
        ViewBag.EventId = id;
        var orders = await _board.GetDeliverablesAsync(id);
        return PartialView("_DeliverablesList", orders);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delivered(Guid id, Guid orderId, Guid stationId)
    {
        // Only the event is checked here; the station id is passed through as posted.
        if (!await _board.OrderInOwnEventAsync(orderId, id))
            return NotFound();

        await _board.MarkStationDeliveredAsync(orderId, stationId);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Paid(Guid id, Guid orderId, Guid? paymentMethodId)
    {
        if (!await _board.OrderInOwnEventAsync(orderId, id))
            return NotFound();

        // The payment method may be null when none was chosen; it is passed on unchanged.
        await _board.MarkPaidAsync(orderId, paymentMethodId);
        return Ok();
    }
}
