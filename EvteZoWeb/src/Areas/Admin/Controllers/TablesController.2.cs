/*
 * Admin pages for the tables of one event: listing them, adding one by label, adding many at once
 * from a prefix, and deleting one or all. Every post action redirects back to the event's table
 * list. Invalid add input is ignored without any notice, while delete outcomes go to Report
 * together with a success text.
 */
using EvteZo.Bll.Services;
using EvteZo.Dal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using EvteZo.Common;
using EvteZo.Dal.Entities;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Bll;
using System.ComponentModel.DataAnnotations;
using EvteZo.Web.Hubs;
using EvteZo.Web.Infrastructure;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class TablesController : AdminBaseController
{
    private readonly EventService _events;

    public TablesController(EventService events)
    {
        _events = events;
    }

    public async Task<IActionResult> Index(Guid eventId)
    {
        var evt = await _events.GetEventAsync(eventId);
        if (evt == null) return NotFound();
        ViewBag.Event = evt;
        var tables = await _events.GetTablesAsync(eventId);
        return View(tables);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Add(Guid eventId, string label)
    {
        // A blank or whitespace label is dropped silently, and the page just reloads.
        if (!string.IsNullOrWhiteSpace(label))
            await _events.AddTableAsync(eventId, label);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AddBulk(Guid eventId, string prefix, int count)
    {
        // Bulk creation needs a non-blank prefix and a count from 1 to 200. For example, a count
        // of 0 or 250 creates nothing and shows no message, while 200 is accepted.
        if (!string.IsNullOrWhiteSpace(prefix) && count > 0 && count <= 200)
            await _events.AddTablesBulkAsync(eventId, prefix, count);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(Guid id, Guid eventId)
    {
        // The service result goes to Report with the success text; DeleteAll below follows the
        // same pattern for the whole event.
        var result = await _events.DeleteTableAsync(id);
        this.Report(result, "Tisch gelöscht.");
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteAll(Guid eventId)
    {
        var result = await _events.DeleteAllTablesAsync(eventId);
        this.Report(result, "Alle Tische wurden gelöscht.");
        return RedirectToAction(nameof(Index), new { eventId });
    }
}
