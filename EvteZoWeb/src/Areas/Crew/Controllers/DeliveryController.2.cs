/*
 * Serves the crew's delivery view: it lists open events, shows one event with its checkout payment
 * methods, and returns the deliverable units as a reloadable partial. The posting actions mark an
 * order as delivered for one station or as paid, and answer with an empty 200.
 */
using EvteZo.Bll.Services;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

public class DeliveryController : CrewBaseController
{
    private readonly BoardService _board;
    private readonly PaymentMethodService _payments;

    public DeliveryController(BoardService board, PaymentMethodService payments)
    {
        _board = board;
        _payments = payments;
    }

    public async Task<IActionResult> Index()
    {
        var events = await _board.GetOpenEventsAsync();
        return View(events);
    }

    public async Task<IActionResult> Event(Guid id)
    {
        // Looks the event up among open events only, so a closed or unknown id gives 404.
        var ev = (await _board.GetOpenEventsAsync()).FirstOrDefault(e => e.Id == id);
        if (ev is null) return NotFound();

        ViewBag.Event = ev;
        ViewBag.PaymentMethods = await _payments.GetCheckoutMethodsAsync(id);
        return View();
    }

    /// <summary>
    /// No-store keeps every reload of the list current.
    /// </summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid id)
    {
        ViewBag.EventId = id;
        var units = await _board.GetDeliverablesAsync(id);
        return PartialView("_DeliverablesList", units);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delivered(Guid id, Guid orderId, Guid stationId)
    {
        await _board.MarkStationDeliveredAsync(orderId, stationId);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Paid(Guid id, Guid orderId, Guid? paymentMethodId)
    {
        // paymentMethodId is optional and is passed on as null when it is not posted.
        await _board.MarkPaidAsync(orderId, paymentMethodId);
        return Ok();
    }
}
