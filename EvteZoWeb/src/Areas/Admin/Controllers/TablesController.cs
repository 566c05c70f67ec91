/*
 * Admin pages for one event's tables: list them, add one, add many with a shared prefix, delete
 * one, or delete all. Input that fails the checks is dropped without any message, and every POST
 * redirects back to the event's table list. The delete results go to Report together with a
 * success text.
 */
using EvteZo.Bll.Services;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

/// <summary>Tische eines Events verwalten.</summary>
public class TablesController : AdminBaseController
{
    private readonly EventService _events;

    public TablesController(EventService events)
    {
        _events = events;
    }

    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt is null) return NotFound();
        ViewBag.Event = evt;
        var tables = await _events.GetTablesAsync(eventId);
        return View(tables);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Add(Guid eventId, string label)
    {
        // A blank or whitespace label adds nothing and shows no message.
        if (!string.IsNullOrWhiteSpace(label))
        {
            await _events.AddTableAsync(eventId, label);
        }
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddBulk(Guid eventId, string prefix, int count)
    {
        // Bulk adds are limited to 1 to 200 tables per request; for example, count 0 or 201 adds
        // no tables and reports no error.
        if (!string.IsNullOrWhiteSpace(prefix) && count > 0 && count <= 200)
        {
            await _events.AddTablesBulkAsync(eventId, prefix, count);
        }
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id, Guid eventId)
    {
        // Report receives the service result along with the text meant for the success case.
        this.Report(await _events.DeleteTableAsync(id), "Tisch gelöscht.");
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteAll(Guid eventId)
    {
        // All of the event's tables are removed in a single service call, with the outcome handled
        // like the single delete.
        this.Report(await _events.DeleteAllTablesAsync(eventId), "Alle Tische wurden gelöscht.");
        return RedirectToAction(nameof(Index), new { eventId });
    }
}
