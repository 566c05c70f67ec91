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
/// Digitale Anzeigetafel einer Station: anonym per QR-Link/Scan,
/// scope-signiert (StationQrId) und an die Station gebunden. Stationsaktionen:
/// Annehmen/Fertig/Zurueck/Stornieren.
/// </summary>
[AllowAnonymous]
[Route("b")]
public class StationBoardController : Controller
{
    private readonly BoardService _board;
    private readonly OrderService _orders;
    private readonly CurrencyProvider _currency;
    private readonly IOptions<QrOptions> _qrOptions;

    public StationBoardController(
        BoardService board, OrderService orders, CurrencyProvider currency,
        IOptions<QrOptions> qrOptions)
    {
        _board = board;
        _orders = orders;
        _currency = currency;
        _qrOptions = qrOptions;
    }

    private string Secret => _qrOptions.Value.Secret;

    /// <summary>Gueltige Station: Token passt, Tenant per strikter Vorsuche aufgeloest, Event aktiv.</summary>
    [HttpGet("{stationId:guid}")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Index(Guid stationId, string t)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null)
        {
            return View("Invalid");
        }

        // The token goes to the view so that polling and action requests can resend it; each of
        // those requests is authorized again.
        ViewBag.Token = t;
        return View(station);
    }

    /// <summary>Board-Partial (Server-Rendering, Polling-Endpunkt).</summary>
    [HttpGet("{stationId:guid}/data")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public async Task<IActionResult> Data(Guid stationId, string t, int? after)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null)
        {
            // Polling gets a bare 401 rather than the Invalid view that Index shows.
            return Unauthorized();
        }

        ViewBag.Station = station;
        var orders = await _board.GetBoardOrdersAsync(station, after);
        return PartialView("_BoardCards", orders);
    }

    /// <summary>
    /// Stationsaktion Workflow-Schritt: Annehmen (New, Personal/Ausgabe)
    /// oder Fertig (InProgress erreicht, Essensausgabe). Tenant + Event
    /// serverseitig autorisiert; Scan-Passkey untergeordnet.
    /// </summary>
    [HttpPost("{stationId:guid}/accept")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Accept(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        // The order must also belong to the station's event; a valid station token alone does not
        // grant access to an order id.
        if (station == null || !await _board.OrderInEventAsync(orderId, station.EventId))
        {
            return Unauthorized();
        }

        await _board.AdvanceAsync(stationId, orderId, OrderItemStatus.InPreparation, station.Name);
        return Ok();
    }

    [HttpPost("{stationId:guid}/complete")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Complete(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null || !await _board.OrderInEventAsync(orderId, station.EventId))
        {
            return Unauthorized();
        }

        await _board.AdvanceAsync(stationId, orderId, OrderItemStatus.Ready, station.Name);
        return Ok();
    }

    /// <summary>Voller Reset (die nachkommende Position bestimmt das Ergebnis).</summary>
    [HttpPost("{stationId:guid}/back")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Back(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null || !await _board.OrderInEventAsync(orderId, station.EventId))
        {
            return Unauthorized();
        }

        await _board.RevertAsync(stationId, orderId);
        return Ok();
    }

    /// <summary>
    /// Stationsaktion Stornieren: bricht die Bestellung ab
    /// (Sperre aufheben, Bekanntgabe, Audit) — von der Station aus bekannte
    /// Bestellungen verwaltbar. Tenant + Event serverseitig autorisiert.
    /// </summary>
    [HttpPost("{stationId:guid}/cancel")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(Guid stationId, string t, Guid orderId)
    {
        var station = await AuthorizeAsync(stationId, t);
        if (station == null || !await _board.OrderInEventAsync(orderId, station.EventId))
        {
            return Unauthorized();
        }

        // Cancelling goes through OrderService rather than BoardService, and no stationId is
        // passed.
        await _orders.CancelOrderAsync(orderId);
        return Ok();
    }

    /// <summary>
    /// Returns null on any failure, so callers cannot tell a bad token from an unknown station or
    /// an inactive event. The order of steps matters: the signature is checked first, with no
    /// database access. The tenant is set next, and only then is the station loaded.
    /// </summary>
    private async Task<Station?> AuthorizeAsync(Guid stationId, string? token)
    {
        // The token is bound to the scope "station" and to this stationId, so a token for another
        // station or another scope fails here.
        if (!QrTokenHelper.ValidateScoped(token, "station", stationId, Secret))
        {
            return null;
        }

        var tenantId = await _board.ResolveStationTenantAsync(stationId);
        if (tenantId == null)
        {
            return null;
        }

        // Must come before GetStationAsync, so the station is loaded with this request's tenant
        // set.
        HttpContext.UseTenant(tenantId.Value);
        var station = await _board.GetStationAsync(stationId);
        // A missing event, or any status other than Open, rejects the request, so a valid QR
        // link stops working once its event is no longer active.
        if (station?.Event == null || station.Event.Status != EventStatus.Open)
        {
            return null;
        }

        // Anzeige muenzengenau: Waehrung des Veranstaltungstags.
        _currency.UseEvent(station.Event);

        return station;
    }
}
