/*
 * Builds an Excel workbook that describes one tenant and returns it as the bytes of an .xlsx file.
 * ExportAllAsync first loads all data with untracked, read-only queries, and most of them project
 * rows down to just the columns that get written. It then fills one worksheet per entity in a
 * fixed sequence: tenant, users, categories, articles, events, menu, tables, stations, orders and
 * order items. Ids are turned into readable names through lookup dictionaries built from the
 * loaded categories and events. The order sheet fills a further label lookup that the item sheet
 * reads, so those two sheets must keep their order, and small static helpers write headers, size
 * columns and turn booleans and status enums into German text.
 */
using ClosedXML.Excel;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Vereinsweiter Export inkl. des Benutzerstamms als Excel-Arbeitsmappe.
/// </summary>
public class TenantExportService
{
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Supplies the TenantId that selects the tenant row and restricts the user query.
    /// </summary>
    private readonly ITenantProvider _tenantProvider;

    public TenantExportService(ApplicationDbContext db, ITenantProvider tenantProvider)
    {
        _db = db;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// Every query runs before the workbook is created, so a failing query leaves nothing half
    /// written. The caller gets the complete saved file and no open stream.
    /// </summary>
    public async Task<byte[]> ExportAllAsync()
    {
        // FirstAsync throws InvalidOperationException when no tenant has the current TenantId, so
        // the export fails instead of producing a workbook without a tenant row.
        var tenant = await _db.Tenants.AsNoTracking()
            .FirstAsync(t => t.Id == _tenantProvider.TenantId);

        // Only users of this tenant are read, sorted by display name. Only the name, the e-mail
        // and the confirmation flag leave the database.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.TenantId == tenant.Id)
            .OrderBy(u => u.DisplayName)
            .Select(u => new { u.DisplayName, u.Email, u.EmailConfirmed })
            .ToListAsync();

        var categories = await _db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder)
            .ToListAsync();

        // Sorting by the category's SortOrder lists articles in the same category order as the
        // category sheet, and alphabetically within each category.
        var articles = await _db.Articles.AsNoTracking()
            .OrderBy(a => a.Category.SortOrder).ThenBy(a => a.Name)
            .Select(a => new { a.CategoryId, a.Name, a.Description, a.IsActive })
            .ToListAsync();

        var events = await _db.Events.AsNoTracking()
            .OrderBy(e => e.EventDate).ThenBy(e => e.Name)
            .ToListAsync();

        // Menu entries are grouped by event id, then follow the category order and then the
        // entry's own SortOrder. The article name and category id come through navigations in the
        // same query.
        var menu = await _db.EventArticles.AsNoTracking()
            .OrderBy(m => m.EventId).ThenBy(m => m.Article.Category.SortOrder)
            .ThenBy(m => m.SortOrder)
            .Select(m => new
            {
                m.EventId,
                ArticleName = m.Article.Name,
                m.Article.CategoryId,
                m.Price,
                m.AvailableQuantity,
                m.SortOrder
            })
            .ToListAsync();

        var tables = await _db.Tables.AsNoTracking()
            .OrderBy(t => t.EventId).ThenBy(t => t.Label)
            .Select(t => new { t.EventId, t.Label })
            .ToListAsync();

        var stations = await _db.Stations.AsNoTracking()
            .OrderBy(s => s.EventId).ThenBy(s => s.Name)
            .Select(s => new
            {
                s.EventId,
                s.Name,
                CategoryIds = s.Categories.Select(c => c.CategoryId).ToList()
            })
            .ToListAsync();

        // The null check on PaymentMethod runs inside the projection, so an order without a
        // payment method gets an empty string as its name.
        var orders = await _db.Orders.AsNoTracking()
            .OrderBy(o => o.EventId).ThenBy(o => o.OrderNumber)
            .Select(o => new
            {
                o.Id,
                o.EventId,
                o.OrderNumber,
                TableLabel = o.Table.Label,
                o.CustomerName,
                o.Status,
                o.IsPaid,
                PaymentMethod = o.PaymentMethod == null ? string.Empty : o.PaymentMethod.Name,
                o.Note,
                o.TotalAmount,
                o.CreatedAt
            })
            .ToListAsync();

        // Items are sorted by their order's event and order number, matching the order sheet's
        // sequence. No sort key is given within a single order.
        var orderItems = await _db.OrderItems.AsNoTracking()
            .OrderBy(i => i.Order.EventId).ThenBy(i => i.Order.OrderNumber)
            .Select(i => new
            {
                i.OrderId,
                i.CategoryId,
                i.ArticleName,
                i.Quantity,
                i.UnitPrice,
                i.Status,
                i.IsDelivered
            })
            .ToListAsync();

        // Id-to-name lookups used by every sheet that shows a category or an event. Ids not found
        // among the loaded rows fall back to an empty string.
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);
        var eventNames = events.ToDictionary(e => e.Id, e => e.Name);
        // The order loop fills this with labels such as "Sommerfest #12" (event name, then order
        // number), and the item loop reads it to name each item's order.
        var orderLabels = new Dictionary<Guid, string>();

        // The workbook is disposed when the method returns, after its bytes have been copied out.
        using var workbook = new XLWorkbook();

        // Verein
        var vereinSheet = workbook.AddWorksheet("Verein");
        // The tenant sheet has a single data row, row 2, under the header.
        WriteHeader(vereinSheet, "Name", "Info-E-Mail", "Währung", "Erstellt (UTC)");
        vereinSheet.Cell(2, 1).SetValue(tenant.Name);
        vereinSheet.Cell(2, 2).SetValue(tenant.InfoEmail);
        vereinSheet.Cell(2, 3).SetValue(tenant.Currency);
        vereinSheet.Cell(2, 4).SetValue(tenant.CreatedAt);
        Finish(vereinSheet);

        // Benutzer — inkl. E-Mail und Bestätigung
        var userSheet = workbook.AddWorksheet("Benutzer");
        WriteHeader(userSheet, "Name", "E-Mail", "E-Mail bestätigt");
        // Data starts at row 2 because WriteHeader fills row 1. The same pattern repeats on every
        // list sheet.
        var userRow = 2;
        foreach (var u in users)
        {
            userSheet.Cell(userRow, 1).SetValue(u.DisplayName);
            userSheet.Cell(userRow, 2).SetValue(u.Email ?? string.Empty);
            userSheet.Cell(userRow, 3).SetValue(JaNein(u.EmailConfirmed));
            userRow++;
        }
        Finish(userSheet);

        // Kategorien
        var categorySheet = workbook.AddWorksheet("Kategorien");
        WriteHeader(categorySheet, "Name", "Reihenfolge", "Status");
        var catRow = 2;
        foreach (var c in categories)
        {
            categorySheet.Cell(catRow, 1).SetValue(c.Name);
            categorySheet.Cell(catRow, 2).SetValue(c.SortOrder);
            categorySheet.Cell(catRow, 3).SetValue(AktivText(c.IsActive));
            catRow++;
        }
        Finish(categorySheet);

        // Artikel
        var articleSheet = workbook.AddWorksheet("Artikel");
        WriteHeader(articleSheet, "Kategorie", "Name", "Beschreibung", "Status");
        var articleRow = 2;
        foreach (var a in articles)
        {
            // Shows the category name instead of its id. An article whose category is not among
            // the loaded categories gets an empty cell.
            articleSheet.Cell(articleRow, 1).SetValue(categoryNames.GetValueOrDefault(a.CategoryId, string.Empty));
            articleSheet.Cell(articleRow, 2).SetValue(a.Name);
            articleSheet.Cell(articleRow, 3).SetValue(a.Description ?? string.Empty);
            articleSheet.Cell(articleRow, 4).SetValue(AktivText(a.IsActive));
            articleRow++;
        }
        Finish(articleSheet);

        // Anlässe
        var eventSheet = workbook.AddWorksheet("Anlässe");
        WriteHeader(eventSheet, "Name", "Von", "Bis", "Status");
        var eventRow = 2;
        foreach (var e in events)
        {
            eventSheet.Cell(eventRow, 1).SetValue(e.Name);
            // DateOnly values become a DateTime at midnight so that Excel stores them as real
            // dates. The column format below then shows them as day, month and year.
            eventSheet.Cell(eventRow, 2).SetValue(e.EventDate.ToDateTime(TimeOnly.MinValue));
            eventSheet.Cell(eventRow, 3).SetValue(e.EndDate.ToDateTime(TimeOnly.MinValue));
            eventSheet.Cell(eventRow, 4).SetValue(StatusText(e.Status));
            eventRow++;
        }
        // The format is applied to whole columns after the rows are written, so every event row
        // gets the same date display.
        eventSheet.Column(2).Style.DateFormat.Format = "dd.mm.yyyy";
        eventSheet.Column(3).Style.DateFormat.Format = "dd.mm.yyyy";
        Finish(eventSheet);

        // Menükarte
        var menuSheet = workbook.AddWorksheet("Menükarte");
        WriteHeader(menuSheet, "Anlass", "Kategorie", "Artikel", "Preis", "Verfügbare Menge", "Reihenfolge");
        var menuRow = 2;
        foreach (var m in menu)
        {
            menuSheet.Cell(menuRow, 1).SetValue(eventNames.GetValueOrDefault(m.EventId, string.Empty));
            menuSheet.Cell(menuRow, 2).SetValue(categoryNames.GetValueOrDefault(m.CategoryId, string.Empty));
            menuSheet.Cell(menuRow, 3).SetValue(m.ArticleName);
            menuSheet.Cell(menuRow, 4).SetValue(m.Price);
            menuSheet.Cell(menuRow, 5).SetValue(m.AvailableQuantity);
            menuSheet.Cell(menuRow, 6).SetValue(m.SortOrder);
            menuRow++;
        }
        Finish(menuSheet);

        // Tische
        var tableSheet = workbook.AddWorksheet("Tische");
        WriteHeader(tableSheet, "Anlass", "Bezeichnung");
        var tableRow = 2;
        foreach (var t in tables)
        {
            tableSheet.Cell(tableRow, 1).SetValue(eventNames.GetValueOrDefault(t.EventId, string.Empty));
            tableSheet.Cell(tableRow, 2).SetValue(t.Label);
            tableRow++;
        }
        Finish(tableSheet);

        // Stationen
        var stationSheet = workbook.AddWorksheet("Stationen");
        WriteHeader(stationSheet, "Anlass", "Name", "Kategorien");
        var stationRow = 2;
        foreach (var s in stations)
        {
            stationSheet.Cell(stationRow, 1).SetValue(eventNames.GetValueOrDefault(s.EventId, string.Empty));
            stationSheet.Cell(stationRow, 2).SetValue(s.Name);
            // All category names of a station go into one comma-separated cell; for example, the
            // ids of Getränke and Grill give "Getränke, Grill". A station without categories gets
            // an empty cell.
            stationSheet.Cell(stationRow, 3)
                .SetValue(string.Join(", ", s.CategoryIds.Select(id => categoryNames.GetValueOrDefault(id, string.Empty))));
            stationRow++;
        }
        Finish(stationSheet);

        // Bestellungen
        var orderSheet = workbook.AddWorksheet("Bestellungen");
        WriteHeader(orderSheet, "Anlass", "Nr.", "Tisch", "Name", "Status", "Bezahlt",
            "Zahlungsmittel", "Notiz", "Summe", "Erstellt (UTC)");
        var orderRow = 2;
        foreach (var o in orders)
        {
            // The event name is looked up once and used both for the cell and for the order label.
            var eventName = eventNames.GetValueOrDefault(o.EventId, string.Empty);
            // This uses indexer assignment, so a repeated order id overwrites its label instead of
            // throwing.
            orderLabels[o.Id] = $"{eventName} #{o.OrderNumber}";
            orderSheet.Cell(orderRow, 1).SetValue(eventName);
            orderSheet.Cell(orderRow, 2).SetValue(o.OrderNumber);
            orderSheet.Cell(orderRow, 3).SetValue(o.TableLabel);
            orderSheet.Cell(orderRow, 4).SetValue(o.CustomerName ?? string.Empty);
            orderSheet.Cell(orderRow, 5).SetValue(StatusText(o.Status));
            orderSheet.Cell(orderRow, 6).SetValue(JaNein(o.IsPaid));
            orderSheet.Cell(orderRow, 7).SetValue(o.PaymentMethod);
            orderSheet.Cell(orderRow, 8).SetValue(o.Note ?? string.Empty);
            orderSheet.Cell(orderRow, 9).SetValue(o.TotalAmount);
            orderSheet.Cell(orderRow, 10).SetValue(o.CreatedAt);
            orderRow++;
        }
        Finish(orderSheet);

        // Bestellpositionen
        var itemSheet = workbook.AddWorksheet("Bestellpositionen");
        WriteHeader(itemSheet, "Bestellung", "Kategorie", "Artikel", "Menge",
            "Einzelpreis", "Zeilensumme", "Status", "Ausgeliefert");
        var itemRow = 2;
        foreach (var i in orderItems)
        {
            // Depends on orderLabels having been filled in the order loop above. If this sheet
            // were built first, the column would stay empty.
            itemSheet.Cell(itemRow, 1).SetValue(orderLabels.GetValueOrDefault(i.OrderId, string.Empty));
            itemSheet.Cell(itemRow, 2).SetValue(categoryNames.GetValueOrDefault(i.CategoryId, string.Empty));
            itemSheet.Cell(itemRow, 3).SetValue(i.ArticleName);
            itemSheet.Cell(itemRow, 4).SetValue(i.Quantity);
            itemSheet.Cell(itemRow, 5).SetValue(i.UnitPrice);
            // The line total is computed here rather than read from the database; for example,
            // quantity 3 at unit price 4.50 gives 13.50.
            itemSheet.Cell(itemRow, 6).SetValue(i.Quantity * i.UnitPrice);
            itemSheet.Cell(itemRow, 7).SetValue(StatusText(i.Status));
            itemSheet.Cell(itemRow, 8).SetValue(JaNein(i.IsDelivered));
            itemRow++;
        }
        Finish(itemSheet);

        // SaveAs writes the whole .xlsx package into memory, and ToArray copies it into an array
        // that outlives the stream.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the titles into row 1 starting at column 1, so the number of header columns equals
    /// the number of titles passed. It then bolds the row and freezes it so the header stays
    /// visible while scrolling.
    /// </summary>
    private static void WriteHeader(IXLWorksheet sheet, params string[] titles)
    {
        for (var c = 0; c < titles.Length; c++)
        {
            sheet.Cell(1, c + 1).SetValue(titles[c]);
        }

        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Auto-fits every used column to its content, so it must run only after all cells of the sheet
    /// are written.
    /// </summary>
    private static void Finish(IXLWorksheet sheet) => sheet.Columns().AdjustToContents();

    private static string JaNein(bool value) => value ? "ja" : "nein";

    private static string AktivText(bool active) => active ? "aktiv" : "inaktiv";

    /// <summary>
    /// Any event status other than Offen and Geschlossen is shown as "In Planung".
    /// </summary>
    private static string StatusText(EventStatus status) => status switch
    {
        EventStatus.Offen => "offen",
        EventStatus.Geschlossen => "geschlossen",
        _ => "In Planung"
    };

    /// <summary>
    /// Any order status not listed here is shown as "Neu".
    /// </summary>
    private static string StatusText(OrderStatus status) => status switch
    {
        OrderStatus.InArbeit => "In Arbeit",
        OrderStatus.Fertig => "Fertig",
        OrderStatus.Ausgeliefert => "Ausgeliefert",
        OrderStatus.Storniert => "Storniert",
        _ => "Neu"
    };

    /// <summary>
    /// Only InArbeit and Fertig have their own texts; every other item status is shown as "Neu".
    /// </summary>
    private static string StatusText(OrderItemStatus status) => status switch
    {
        OrderItemStatus.InArbeit => "In Arbeit",
        OrderItemStatus.Fertig => "Fertig",
        _ => "Neu"
    };
}
