/*
 * Serves the crew's preparation board: a station list for open events, one station's page, and
 * that station's order cards as a partial the page can reload. The posting actions take a station
 * id and an order id and answer with an empty 200, which suits script calls.
 */
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Crew.Controllers;

public class BoardController : CrewBaseController
{
    private readonly BoardService _board;
    private readonly OrderService _orders;

    public BoardController(BoardService board, OrderService orders)
    {
        _board = board;
        _orders = orders;
    }

    public async Task<IActionResult> Index()
    {
        var stations = await _board.GetStationsForOpenEventsAsync();
        return View(stations);
    }

    public async Task<IActionResult> Station(Guid id)
    {
        var station = await _board.GetStationAsync(id);
        return station is null ? NotFound() : View(station);
    }

    /// <summary>
    /// No-store makes every reload of the cards fetch current orders instead of a cached copy.
    /// </summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid id)
    {
        var station = await _board.GetStationAsync(id);
        if (station is null) return NotFound();

        ViewBag.Station = station;
        var orders = await _board.GetBoardOrdersAsync(station);
        return PartialView("_BoardCards", orders);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Accept(Guid id, Guid orderId)
    {
        // Passes the acting user's name, or null if there is no identity, along with the target
        // status.
        await _board.AdvanceAsync(id, orderId, OrderItemStatus.InPreparation, User.Identity?.Name);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Complete(Guid id, Guid orderId)
    {
        await _board.AdvanceAsync(id, orderId, OrderItemStatus.Ready, User.Identity?.Name);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Back(Guid id, Guid orderId)
    {
        await _board.RevertAsync(id, orderId);
        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid id, Guid orderId)
    {
        // Cancels only when the order belongs to the event of the given station; otherwise it
        // returns 404.
        if (!await _board.OrderInStationEventAsync(orderId, id)) return NotFound();
        await _orders.CancelOrderAsync(orderId);
        return Ok();
    }
}
