/*
 * Admin pages for one event's menu: list, print, CSV export, adding catalog articles, editing
 * price, quantity and availability, reordering and removing. Index, Print, Export and the Add form
 * load the event first, return 404 when it is missing, and pass it to the currency provider before
 * building output. Edit works from the menu entry and looks up its event afterwards. Every POST
 * hands the change to EventService and redirects to Index for the same eventId, so results reach
 * the user through TempData.
 */
using System.Text;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class MenuController(EventService events, CatalogService catalog, CurrencyProvider currency) : AdminBaseController
{
    [HttpGet]
    public async Task<IActionResult> Index(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev is null)
        {
            return NotFound();
        }

        // The currency provider is set from this event before the view renders; Export reads
        // currency.Code after the same call.
        currency.UseEvent(ev);
        ViewBag.Event = ev;
        var articles = await events.GetEventArticlesAsync(eventId);
        return View(articles);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, Guid eventId, bool up)
    {
        // The entry is moved by its own id, with up choosing the direction; eventId is used only
        // to redirect back to the right menu.
        await events.MoveEventArticleAsync(id, up);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpGet]
    public async Task<IActionResult> Export(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev is null)
        {
            return NotFound();
        }

        var articles = await events.GetEventArticlesAsync(eventId);
        currency.UseEvent(ev);
        var code = currency.Code;

        var sb = new StringBuilder();
        // Seven columns, with CRLF line endings; each row below appends exactly these seven fields
        // in this order.
        sb.Append("Kategorie;Artikel;Beschreibung;Preis;Währung;Menge;Verfügbar\r\n");
        foreach (var ea in articles)
        {
            // Free text goes through Csv, but price and quantity use the invariant culture, so 4.5
            // becomes "4.50" with a point even on a server whose culture uses a decimal comma;
            // availability is written as ja or nein.
            sb.Append(Csv(ea.Article.Category?.Name)).Append(';')
              .Append(Csv(ea.Article.Name)).Append(';')
              .Append(Csv(ea.Article.Description)).Append(';')
              .Append(ea.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(';')
              .Append(Csv(code)).Append(';')
              .Append(ea.AvailableQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(';')
              .Append(ea.IsAvailable ? "ja" : "nein").Append("\r\n");
        }

        // Semikolon als Trennzeichen, UTF-8 mit BOM (Excel-Kompatibilität)
        var bom = Encoding.UTF8.GetPreamble();
        // GetBytes does not emit the preamble, so the UTF-8 BOM bytes are copied in front of the
        // body by hand.
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var data = new byte[bom.Length + body.Length];
        bom.CopyTo(data, 0);
        body.CopyTo(data, bom.Length);
        return File(data, "text/csv", "Menuekarte-" + SafeFileName(ev.Name) + ".csv");
    }

    /// <summary>
    /// Null becomes an empty field; a value containing a semicolon, quote, CR or LF is wrapped in
    /// quotes with inner quotes doubled, so Bier "hell" becomes "Bier ""hell""".
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= string.Empty;
        return (value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '-', then dashes at both ends are
    /// trimmed: "Fest am See!" gives "Fest-am-See", while inner runs stay, as "A &amp; B" gives
    /// "A---B"; a name with nothing left falls back to "Anlass".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var safe = new string(name.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return string.IsNullOrEmpty(safe) ? "Anlass" : safe;
    }

    [HttpGet]
    public async Task<IActionResult> Print(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev is null)
        {
            return NotFound();
        }

        currency.UseEvent(ev);
        ViewBag.Event = ev;
        var articles = await events.GetEventArticlesAsync(eventId);
        return View(articles);
    }

    [HttpGet]
    public async Task<IActionResult> Add(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev is null)
        {
            return NotFound();
        }

        currency.UseEvent(ev);
        ViewBag.Event = ev;
        // Only active catalog articles that are not already on this event's menu are offered,
        // compared by article id.
        var existing = (await events.GetEventArticlesAsync(eventId)).Select(ea => ea.ArticleId).ToHashSet();
        ViewBag.AvailableArticles = (await catalog.GetArticlesAsync())
            .Where(a => a.IsActive && !existing.Contains(a.Id)).ToList();
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Add(Guid eventId, Guid articleId, decimal price, int quantity)
    {
        // Failures are joined into one TempData error; success sets no message and just redirects.
        var result = await events.AddEventArticleAsync(eventId, articleId, price, quantity);
        if (!result.Succeeded)
        {
            TempData["Error"] = string.Join(" ", result.Errors);
        }

        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var ea = await events.GetEventArticleAsync(id);
        if (ea is null)
        {
            return NotFound();
        }

        // The event comes from the entry itself; if it is not found the currency provider gets a
        // null currency and the event name shows empty.
        var ev = await events.GetEventAsync(ea.EventId);
        currency.UseEvent(ev?.Currency);
        return View(new MenuItemFormViewModel
        {
            Id = ea.Id,
            EventId = ea.EventId,
            EventName = ev?.Name ?? string.Empty,
            CategoryName = ea.Article.Category?.Name,
            ArticleName = ea.Article.Name,
            Price = ea.Price,
            Quantity = ea.AvailableQuantity,
            IsAvailable = ea.IsAvailable
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, Guid eventId, MenuItemFormViewModel model)
    {
        // On invalid input the display-only fields are not posted back, so they are reloaded from
        // the entry, while id and eventId are taken from the request.
        if (!ModelState.IsValid)
        {
            var ea = await events.GetEventArticleAsync(id);
            if (ea is null)
            {
                return NotFound();
            }

            var ev = await events.GetEventAsync(eventId);
            currency.UseEvent(ev?.Currency);
            model.Id = id;
            model.EventId = eventId;
            model.EventName = ev?.Name ?? string.Empty;
            model.CategoryName = ea.Article.Category?.Name;
            model.ArticleName = ea.Article.Name;
            return View(model);
        }

        // The valid path updates by id and redirects using the posted eventId.
        await events.UpdateEventArticleAsync(id, model.Price, model.Quantity, model.IsAvailable);
        TempData["Success"] = "Menükarte aktualisiert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Remove(Guid id, Guid eventId)
    {
        var outcome = await events.RemoveEventArticleAsync(id);
        this.Report(outcome, "Artikel von der Menükarte entfernt.");
        return RedirectToAction(nameof(Index), new { eventId });
    }
}
