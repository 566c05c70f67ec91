/*
 * Admin pages for one event's menu: list, print, reorder, add, edit and remove menu entries, plus
 * a CSV download. Each action takes the event or entry id from the route or form and loads data
 * through EventService. GET actions render a view, and POST actions call the service and then
 * redirect to Index of the same event. CatalogService only supplies the article list for the add
 * form, and CurrencyProvider only supplies the currency code written into the export. Add and edit
 * results reach the next request through TempData.
 */
using System.Globalization;
using System.Text;
using EvteZo.Bll.Services;
using EvteZo.Web.Areas.Admin.Models;
using EvteZo.Web.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace EvteZo.Web.Areas.Admin.Controllers;

public class MenuController(
    EventService events,
    CatalogService catalog,
    CurrencyProvider currency) : AdminBaseController
{
    /// <summary>
    /// Unknown event ids give 404. Otherwise the view gets the event through ViewBag and the menu
    /// entries as its model.
    /// </summary>
    public async Task<IActionResult> Index(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev == null) return NotFound();
        ViewBag.Event = ev;
        var items = await events.GetEventArticlesAsync(eventId);
        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Move(Guid id, Guid eventId, bool up)
    {
        // Shifts the entry one place up or down in the menu order. The redirect needs eventId
        // because the entry id alone does not name the page to go back to.
        await events.MoveEventArticleAsync(id, up);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    // CSV-Export der Menükarte
    [HttpGet]
    public async Task<IActionResult> Export(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev == null) return NotFound();

        var items = await events.GetEventArticlesAsync(eventId);
        var currencyCode = currency.Code;

        var sb = new StringBuilder();
        // Fields are separated by semicolons and rows end with CRLF. The column order here must
        // match the Append chain below.
        sb.Append("Kategorie;Artikel;Beschreibung;Preis;Währung;Menge;Verfügbar\r\n");
        // Text columns go through Csv. Price, quantity and the ja/nein flag are written raw
        // because their formats cannot contain a separator. Price uses invariant culture with two
        // decimals, so 4.5 becomes 4.50 whatever the server locale.
        foreach (var it in items)
            sb.Append(Csv(it.Article.Category?.Name)).Append(';')
              .Append(Csv(it.Article.Name)).Append(';')
              .Append(Csv(it.Article.Description)).Append(';')
              .Append(it.Price.ToString("0.00", CultureInfo.InvariantCulture)).Append(';')
              .Append(Csv(currencyCode)).Append(';')
              .Append(it.AvailableQuantity.ToString(CultureInfo.InvariantCulture)).Append(';')
              .Append(it.IsAvailable ? "ja" : "nein").Append("\r\n");

        // The UTF-8 byte order mark is put in front so spreadsheet programs read the umlauts in
        // the header and names as UTF-8.
        var preamble = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(sb.ToString());
        var csv = preamble.Concat(body).ToArray();
        return File(csv, "text/csv", "Menuekarte-" + SafeFileName(ev.Name) + ".csv");
    }

    /// <summary>
    /// Quotes a field only when it holds a semicolon, a quote or a line break, and doubles any
    /// inner quotes, so Bier "hell" becomes "Bier ""hell""". Null becomes an empty field.
    /// </summary>
    private static string Csv(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains(';') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
            return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Replaces each char that is not a letter or digit with '-' and trims dashes at both ends, so
    /// Grill &amp; Bar becomes Grill---Bar. Falls back to Anlass when nothing is left.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var safe = new string([.. name.Select(c => char.IsLetterOrDigit(c) ? c : '-')]).Trim('-');
        return string.IsNullOrEmpty(safe) ? "Anlass" : safe;
    }

    [HttpGet]
    public async Task<IActionResult> Print(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev == null) return NotFound();
        ViewBag.Event = ev;
        var items = await events.GetEventArticlesAsync(eventId);
        return View(items);
    }

    [HttpGet]
    public async Task<IActionResult> Add(Guid eventId)
    {
        var ev = await events.GetEventAsync(eventId);
        if (ev == null) return NotFound();
        ViewBag.Event = ev;
        var existing = await events.GetEventArticlesAsync(eventId);
        // Articles already on the menu are left out, so the form offers only active articles not
        // yet listed. The HashSet keeps each lookup cheap.
        var existingIds = existing.Select(ea => ea.ArticleId).ToHashSet();
        ViewBag.AvailableArticles = (await catalog.GetArticlesAsync())
            .Where(a => a.IsActive && !existingIds.Contains(a.Id)).ToList();
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Add(Guid eventId, Guid articleId, decimal price, int quantity)
    {
        var result = await events.AddEventArticleAsync(eventId, articleId, price, quantity);
        // All errors are joined into one message shown on Index. On success no message is set.
        if (!result.Succeeded) TempData["Error"] = string.Join(" ", result.Errors);
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpGet]
    public async Task<IActionResult> Edit(Guid id)
    {
        var ea = await events.GetEventArticleAsync(id);
        if (ea == null) return NotFound();
        // The event name falls back to empty when the event is not found.
        var ev = await events.GetEventAsync(ea.EventId);
        return View(new MenuItemFormViewModel
        {
            Id = ea.Id,
            EventId = ea.EventId,
            EventName = ev?.Name ?? string.Empty,
            CategoryName = ea.Article.Category?.Name,
            ArticleName = ea.Article.Name,
            Price = ea.Price,
            Quantity = ea.AvailableQuantity,
            IsAvailable = ea.IsAvailable,
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(Guid id, Guid eventId, MenuItemFormViewModel model)
    {
        // The posted form carries only the editable values, so the read-only names are reloaded
        // before the form is shown again. A missing entry gives 404.
        if (!ModelState.IsValid)
        {
            var item = await events.GetEventArticleAsync(id);
            if (item == null) return NotFound();
            model.Id = id;
            model.EventId = eventId;
            model.EventName = (await events.GetEventAsync(eventId))?.Name ?? string.Empty;
            model.CategoryName = item.Article.Category?.Name;
            model.ArticleName = item.Article.Name;
            return View(model);
        }
        await events.UpdateEventArticleAsync(id, model.Price, model.Quantity, model.IsAvailable);
        TempData["Success"] = "Menükarte aktualisiert.";
        return RedirectToAction(nameof(Index), new { eventId });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Remove(Guid id, Guid eventId)
    {
        var result = await events.RemoveEventArticleAsync(id);
        this.Report(result, "Artikel von der Menükarte entfernt.");
        return RedirectToAction(nameof(Index), new { eventId });
    }
}
