using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

/// <summary>
/// Station crew: the board of an order station — accept orders and serve items one by one.
/// </summary>
public class BoardController : CrewBaseController
{
    /// <summary>
    /// Authorization (TenantAdmin) comes from CrewBaseController.
    /// </summary>
    private readonly BoardService _board;
    private readonly OrderService _orders;
    private readonly CurrencyProvider _currency;

    public BoardController(BoardService board, OrderService orders, CurrencyProvider currency)
    {
        _board = board;
        _orders = orders;
        _currency = currency;
    }

    /// <summary>All stations of the tenant's open events.</summary>
    public async Task<IActionResult> Index()
    {
        var stations = await _board.GetStationsForOpenEventsAsync();
        return View(stations);
    }

    /// <summary>Board of one station.</summary>
    public async Task<IActionResult> Station(Guid id)
    {
        var station = await _board.GetStationAsync(id);
        if (station == null)
            return NotFound();

        // Prices on the board are formatted in the event's currency, so this must run before the
        // view renders.
        _currency.UseEvent(station.Event);
        return View(station);
    }

    /// <summary>Order cards of the station as partial view (polled by the front end).</summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid id)
    {
        var station = await _board.GetStationAsync(id);
        if (station == null)
            return NotFound();

        _currency.UseEvent(station.Event);
        // The partial needs the station as well as the orders.
        ViewBag.Station = station;
        var orders = await _board.GetBoardOrdersAsync(station);
        return PartialView("_BoardCards", orders);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Accept(Guid id, Guid orderId)
    {
        // Each action first checks that the order belongs to this station's event. An order
        // outside it gets the same 404 as an unknown station.
        if (!await _board.OrderInStationEventAsync(orderId, id))
            return NotFound();

        // Accept moves the order to InProgress and Complete moves it to Ready. The acting user
        // name is passed along and may be null.
        await _board.AdvanceAsync(id, orderId, OrderItemStatus.InPreparation, User.Identity?.Name);
        // Empty 200; the board's script reloads the cards itself.
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Complete(Guid id, Guid orderId)
    {
        if (!await _board.OrderInStationEventAsync(orderId, id))
            return NotFound();

        await _board.AdvanceAsync(id, orderId, OrderItemStatus.Ready, User.Identity?.Name);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Back(Guid id, Guid orderId)
    {
        if (!await _board.OrderInStationEventAsync(orderId, id))
            return NotFound();

        await _board.RevertAsync(id, orderId);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid id, Guid orderId)
    {
        if (!await _board.OrderInStationEventAsync(orderId, id))
            return NotFound();

        // No station is passed here, so the cancel is not limited to this station's items.
        await _orders.CancelOrderAsync(orderId);
        return Ok();
    }
}
