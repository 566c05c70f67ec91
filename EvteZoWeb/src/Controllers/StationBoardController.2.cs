/*
 * Anonymous order board per station, authorized by a token that is scoped to "station" and to the
 * station id and checked with the secret from QrOptions. Every action runs AuthorizeAsync first.
 * It validates the token, works out the tenant from the station, sets that tenant on the request,
 * loads the station and accepts it only while its event is Aktiv. Index renders the page and hands
 * the token to the view. Data returns the order cards as a partial view. Accept, Complete, Back
 * and Cancel also check that the given order belongs to the station's event before changing it.
 * The page answers failures with the "Invalid" view, while the other endpoints answer with 401.
 */
using EvteZo.Bll;
using EvteZo.Bll.Services;
using EvteZo.Common.Enums;
using EvteZo.Common.Security;
using EvteZo.Dal.Entities;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EvteZo.Web.Controllers;

/// <summary>
/// Board-Ansicht pro Station. Kein Login – autorisiert über einen an die Stations-Id gebundenen
/// Token. Der Mandant wird erst aus der Station aufgelöst.
/// </summary>
[AllowAnonymous]
[Route("b")]
public class StationBoardController : Controller
{
    private readonly BoardService _board;
    private readonly OrderService _orders;
    private readonly IOptions<QrOptions> _qrOptions;

    public StationBoardController(BoardService board, OrderService orders, IOptions<QrOptions> qrOptions)
    {
        _board = board;
        _orders = orders;
        _qrOptions = qrOptions;
    }

    /// <summary>
    /// Read from the options on every access instead of being stored in the constructor.
    /// </summary>
    private string Secret { get => _qrOptions.Value.Secret; }

    [HttpGet("{stationId:guid}")]
    public async Task<IActionResult> Index(Guid stationId, string t)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null) return View("Invalid");
        // Puts the token into ViewBag so the rendered page has it for its later data and action
        // requests.
        ViewBag.Token = t;
        return View(station);
    }

    [HttpGet("{stationId:guid}/data")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid stationId, string t)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null) return Unauthorized();

        // The partial view gets the station through ViewBag, next to the list of orders.
        ViewBag.Station = station;
        var orders = await _board.GetBoardOrdersAsync(station);
        return PartialView("_BoardCards", orders);
    }

    // --- Aktionen ---

    [HttpPost("{stationId:guid}/accept")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Accept(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        // The token only covers the station, so the orderId from the request is checked against
        // the station's event. Without this check, an order from another event could be changed.
        if (station is null || !await _board.OrderInEventAsync(orderId, station.EventId))
            return Unauthorized();
        // Moves the order's items at this station to InPreparation and passes the station name
        // along. Complete does the same with Completed.
        await _board.AdvanceAsync(stationId, orderId, OrderItemStatus.InPreparation, station.Name);
        return Ok();
    }

    [HttpPost("{stationId:guid}/complete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Complete(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station is null || !await _board.OrderInEventAsync(orderId, station.EventId))
            return Unauthorized();
        await _board.AdvanceAsync(stationId, orderId, OrderItemStatus.Completed, station.Name);
        return Ok();
    }

    [HttpPost("{stationId:guid}/back")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Back(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station is null || !await _board.OrderInEventAsync(orderId, station.EventId))
            return Unauthorized();
        // Back goes through RevertAsync and is not given a target status, so BoardService decides
        // which step to go back to.
        await _board.RevertAsync(stationId, orderId);
        return Ok();
    }

    [HttpPost("{stationId:guid}/cancel")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station is null || !await _board.OrderInEventAsync(orderId, station.EventId))
            return Unauthorized();
        // Cancellation goes through OrderService, not BoardService, and gets only the order id,
        // not the station.
        await _orders.CancelOrderAsync(orderId);
        return Ok();
    }

    private async Task<Station?> AuthorizeAsync(Guid stationId, string token)
    {
        // The token is checked before any database access, so a wrong token never leads to a
        // query.
        if (!QrTokenHelper.ValidateScoped(token, "station", stationId, Secret))
            return null;
        // No logged-in user provides a tenant here, so it is found from the station id. An unknown
        // station gives null.
        var tenantId = await _board.ResolveStationTenantAsync(stationId);
        if (tenantId is null)
            return null;
        // The tenant is set on the request before the station is loaded, so GetStationAsync runs
        // in that tenant's context.
        HttpContext.UseTenant(tenantId.Value);
        var station = await _board.GetStationAsync(stationId);
        // Returns null when the station or its event is missing or the event is not Aktiv, so a
        // valid token stops working as soon as the event is no longer active.
        return station?.Event?.Status == EventStatus.Aktiv ? station : null;
    }
}
