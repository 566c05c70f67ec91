/*
 * Builds an Excel workbook in memory from the current tenant's data and returns it as a byte
 * array. ExportAllAsync runs one read-only query per sheet in a fixed order and writes a header
 * row followed by one data row per record. Several name maps (categories, events, orders) are
 * built from earlier sheets and used by later ones, so related records show readable names instead
 * of Guids. The static helpers handle shared header styling, column sizing and the German yes/no
 * and status texts.
 */
using ClosedXML.Excel;
using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Exportiert die Daten eines Vereins (Tenant) als Excel-Datei. Ergebnis:
/// mehrere Tabellenblaetter, eines pro Datenobjekt (Verein, Benutzer,
/// Kategorien, Artikel, Anlaesse, Menuekarte, Tische, Stationen,
/// Bestellungen, Bestellpositionen). Die Blaetter referenzieren fachliche
/// Bezeichnungen (Anlassname, Kategoriename, Bestellnummer) statt interner IDs.
/// </summary>
public class TenantExportService
{
    /// <summary>
    /// Used for every query in the export, all of them with AsNoTracking, so nothing is loaded into
    /// the change tracker.
    /// </summary>
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// TenantId is read only once, to load the tenant record for the "Verein" sheet and to filter
    /// users.
    /// </summary>
    private readonly ITenantProvider _tenantProvider;

    public TenantExportService(
        ApplicationDbContext db, ITenantProvider tenantProvider)
    {
        _db = db;
        _tenantProvider = tenantProvider;
    }

    /// <summary>
    /// The sheet order is required: categoryNames and eventNames must be filled before the sheets
    /// that look names up in them, and orderById must be filled in the orders loop before the
    /// order-items sheet is written.
    /// </summary>
    public async Task<byte[]> ExportAllAsync()
    {
        // Disposed when the method returns, after SaveAs has written the bytes to the stream.
        using var workbook = new XLWorkbook();

        // FirstAsync throws InvalidOperationException if no tenant has this Id, so the export
        // fails before any sheet is written.
        var tenant = await _db.Tenants.AsNoTracking()
            .FirstAsync(t => t.Id == _tenantProvider.TenantId);

        // Blatt "Verein" - Stammdaten und Einstellungen.
        var sheetTenant = workbook.AddWorksheet("Verein");
        // The tenant sheet has exactly one data row, always row 2, under the header written here.
        WriteHeader(sheetTenant, "Name", "Info-E-Mail", "Währung",
            "Logo vorhanden", "Logo auf der Gäste-Seite anzeigen",
            "Logo auf der Menükarte anzeigen", "Logo auf der E-Mail Quittung anzeigen",
            "Erstellt (UTC)");
        sheetTenant.Cell(2, 1).SetValue(tenant.Name);
        sheetTenant.Cell(2, 2).SetValue(tenant.InfoEmail);
        sheetTenant.Cell(2, 3).SetValue(tenant.Currency);
        sheetTenant.Cell(2, 4).SetValue(JaNein(tenant.HasLogo));
        sheetTenant.Cell(2, 5).SetValue(JaNein(tenant.ShowLogoOnVisitor));
        sheetTenant.Cell(2, 6).SetValue(JaNein(tenant.ShowLogoOnMenu));
        sheetTenant.Cell(2, 7).SetValue(JaNein(tenant.ShowLogoOnReceipt));
        // CreatedAt is written as a DateTime value and shown unconverted, which matches the "UTC"
        // in the column title.
        sheetTenant.Cell(2, 8).SetValue(tenant.CreatedAt);
        Finish(sheetTenant);

        // Blatt "Benutzer" - nur Name, E-Mail und E-Mail-Bestaetigt - nie
        // Passwort-Hashes oder Security-Stamps. Die Rollen-Zuordnung fehlt
        // bewusst in diesem Umfang.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.TenantId == tenant.Id)
            .OrderBy(u => u.DisplayName)
            .Select(u => new { u.DisplayName, u.Email, u.EmailConfirmed })
            .ToListAsync();
        var sheetUsers = workbook.AddWorksheet("Benutzer");
        WriteHeader(sheetUsers, "Name", "E-Mail", "E-Mail bestätigt");
        // Data starts at row 2 because WriteHeader fills row 1. The same counter is reset to 2 for
        // each later sheet.
        int row = 2;
        foreach (var u in users)
        {
            sheetUsers.Cell(row, 1).SetValue(u.DisplayName);
            // A null e-mail becomes an empty cell text.
            sheetUsers.Cell(row, 2).SetValue(u.Email ?? string.Empty);
            sheetUsers.Cell(row, 3).SetValue(JaNein(u.EmailConfirmed));
            row++;
        }
        Finish(sheetUsers);

        // Blatt "Kategorien" - eigenstaendig, nicht an Anlaesse gebunden.
        var categories = await _db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder)
            .ToListAsync();
        var sheetCategories = workbook.AddWorksheet("Kategorien");
        WriteHeader(sheetCategories, "Name", "Reihenfolge", "Status");
        row = 2;
        foreach (var c in categories)
        {
            sheetCategories.Cell(row, 1).SetValue(c.Name);
            sheetCategories.Cell(row, 2).SetValue(c.SortOrder);
            sheetCategories.Cell(row, 3).SetValue(AktivText(c.IsActive));
            row++;
        }
        Finish(sheetCategories);
        // Maps category Id to name for the Artikel, Menükarte, Stationen and Bestellpositionen
        // sheets. ToDictionary throws if two loaded categories share an Id.
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

        // Blatt "Artikel" - Katalog je Kategorie aufgeloest.
        var articles = await _db.Articles.AsNoTracking()
            .OrderBy(a => a.Category.SortOrder)
            .ThenBy(a => a.Name)
            .Select(a => new
            {
                a.CategoryId,
                a.Name,
                a.Description,
                a.IsActive
            })
            .ToListAsync();
        var sheetArticles = workbook.AddWorksheet("Artikel");
        WriteHeader(sheetArticles, "Kategorie", "Name", "Beschreibung", "Status");
        row = 2;
        foreach (var a in articles)
        {
            // An Id that is not in the map gives an empty cell instead of an exception. The same
            // applies to every GetValueOrDefault lookup below.
            sheetArticles.Cell(row, 1).SetValue(
                categoryNames.GetValueOrDefault(a.CategoryId, string.Empty));
            sheetArticles.Cell(row, 2).SetValue(a.Name);
            sheetArticles.Cell(row, 3).SetValue(a.Description ?? string.Empty);
            sheetArticles.Cell(row, 4).SetValue(AktivText(a.IsActive));
            row++;
        }
        Finish(sheetArticles);

        // Blatt "Anlaesse".
        var events = await _db.Events.AsNoTracking()
            .OrderBy(e => e.EventDate)
            .ThenBy(e => e.Name)
            .ToListAsync();
        // Built before the events sheet is written and used by the menu, tables, stations and
        // orders sheets.
        var eventNames = events.ToDictionary(e => e.Id, e => e.Name);

        var sheetEvents = workbook.AddWorksheet("Anlässe");
        WriteHeader(sheetEvents, "Name", "Von", "Bis", "Status", "Währung",
            "Keine Auslieferungskontrolle", "Keine Stationskontrolle");
        row = 2;
        foreach (var e in events)
        {
            sheetEvents.Cell(row, 1).SetValue(e.Name);
            // DateOnly is turned into a DateTime at midnight so the cell holds an Excel date
            // rather than text.
            sheetEvents.Cell(row, 2).SetValue(e.EventDate.ToDateTime(TimeOnly.MinValue));
            sheetEvents.Cell(row, 3).SetValue(e.EndDate.ToDateTime(TimeOnly.MinValue));
            sheetEvents.Cell(row, 4).SetValue(StatusText(e.Status));
            sheetEvents.Cell(row, 5).SetValue(e.Currency);
            sheetEvents.Cell(row, 6).SetValue(JaNein(e.SkipDeliveryTracking));
            sheetEvents.Cell(row, 7).SetValue(JaNein(e.SkipStationTracking));
            row++;
        }
        // Applies a day.month.year display format to the two date columns. It is set after the
        // rows are written and before Finish sizes the columns.
        sheetEvents.Column(2).Style.DateFormat.Format = "dd.mm.yyyy";
        sheetEvents.Column(3).Style.DateFormat.Format = "dd.mm.yyyy";
        Finish(sheetEvents);

        // Blatt "Menükarte" - Artikel je Anlass mit Preis und Menge.
        var menu = await _db.EventArticles.AsNoTracking()
            .OrderBy(m => m.EventId)
            .ThenBy(m => m.Article.Category.SortOrder)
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
        // Rows are grouped by EventId, which is a Guid, so events do not come out in date order.
        // Within an event, rows are sorted by category order and then by the menu's own SortOrder.
        var sheetMenu = workbook.AddWorksheet("Menükarte");
        WriteHeader(sheetMenu, "Anlass", "Kategorie", "Artikel", "Preis",
            "Verfügbare Menge", "Reihenfolge");
        row = 2;
        foreach (var m in menu)
        {
            sheetMenu.Cell(row, 1).SetValue(
                eventNames.GetValueOrDefault(m.EventId, string.Empty));
            sheetMenu.Cell(row, 2).SetValue(
                categoryNames.GetValueOrDefault(m.CategoryId, string.Empty));
            sheetMenu.Cell(row, 3).SetValue(m.ArticleName);
            sheetMenu.Cell(row, 4).SetValue(m.Price);
            sheetMenu.Cell(row, 5).SetValue(m.AvailableQuantity);
            sheetMenu.Cell(row, 6).SetValue(m.SortOrder);
            row++;
        }
        Finish(sheetMenu);

        // Blatt "Tische".
        var tables = await _db.Tables.AsNoTracking()
            .OrderBy(t => t.EventId)
            .ThenBy(t => t.Label)
            .Select(t => new { t.EventId, t.Label })
            .ToListAsync();
        var sheetTables = workbook.AddWorksheet("Tische");
        WriteHeader(sheetTables, "Anlass", "Bezeichnung");
        row = 2;
        foreach (var t in tables)
        {
            sheetTables.Cell(row, 1).SetValue(
                eventNames.GetValueOrDefault(t.EventId, string.Empty));
            sheetTables.Cell(row, 2).SetValue(t.Label);
            row++;
        }
        Finish(sheetTables);

        // Blatt "Stationen" - Kategorie-Zuordnung nach Name nachgeschlagen,
        // nicht die Such-ID in die Zelle.
        var stations = await _db.Stations.AsNoTracking()
            .OrderBy(s => s.EventId)
            .ThenBy(s => s.Name)
            .Select(s => new
            {
                s.EventId,
                s.Name,
                CategoryIds = s.Categories.Select(c => c.CategoryId).ToList()
            })
            .ToListAsync();
        // Each station holds a list of category Ids, which is loaded inside the same projection.
        var sheetStations = workbook.AddWorksheet("Stationen");
        WriteHeader(sheetStations, "Anlass", "Name", "Kategorien");
        row = 2;
        foreach (var s in stations)
        {
            sheetStations.Cell(row, 1).SetValue(
                eventNames.GetValueOrDefault(s.EventId, string.Empty));
            sheetStations.Cell(row, 2).SetValue(s.Name);
            // Joins the category names with ", ". For example, the Ids of "Getränke" and "Grill"
            // give "Getränke, Grill". An Id that is not in the map adds an empty entry between the
            // commas, and a station with no categories gets an empty cell.
            sheetStations.Cell(row, 3).SetValue(
                string.Join(", ", s.CategoryIds.Select(
                    c => categoryNames.GetValueOrDefault(c, string.Empty))));
            row++;
        }
        Finish(sheetStations);

        // Blatt "Bestellungen" - Kopfdaten je Bestellung; die Positionen
        // folgen im Blatt "Bestellpositionen".
        var orders = await _db.Orders.AsNoTracking()
            .OrderBy(o => o.EventId)
            .ThenBy(o => o.OrderNumber)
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
        var sheetOrders = workbook.AddWorksheet("Bestellungen");
        WriteHeader(sheetOrders, "Anlass", "Nr.", "Tisch", "Name", "Status",
            "Bezahlt", "Zahlungsmittel", "Notiz", "Summe", "Erstellt (UTC)");
        row = 2;
        // Maps each order Id to the label that identifies its order on the order-items sheet.
        var orderById = new Dictionary<Guid, string>();
        foreach (var o in orders)
        {
            string eventName = eventNames.GetValueOrDefault(o.EventId, string.Empty);
            // For example, event "Sommerfest" with order number 17 gives "Sommerfest #17". An
            // order whose event is missing from the map gets " #17".
            orderById[o.Id] = $"{eventName} #{o.OrderNumber}";
            sheetOrders.Cell(row, 1).SetValue(eventName);
            sheetOrders.Cell(row, 2).SetValue(o.OrderNumber);
            sheetOrders.Cell(row, 3).SetValue(o.TableLabel);
            sheetOrders.Cell(row, 4).SetValue(o.CustomerName ?? string.Empty);
            sheetOrders.Cell(row, 5).SetValue(StatusText(o.Status));
            sheetOrders.Cell(row, 6).SetValue(JaNein(o.IsPaid));
            // Already made an empty string inside the query when the order has no payment method.
            sheetOrders.Cell(row, 7).SetValue(o.PaymentMethod);
            sheetOrders.Cell(row, 8).SetValue(o.Note ?? string.Empty);
            sheetOrders.Cell(row, 9).SetValue(o.TotalAmount);
            sheetOrders.Cell(row, 10).SetValue(o.CreatedAt);
            row++;
        }
        Finish(sheetOrders);

        // Blatt "Bestellpositionen" - je Position mit Verweis auf die
        // Bestellung (Anlass und Nummer) und Zeilensumme.
        var orderItems = await _db.OrderItems.AsNoTracking()
            .OrderBy(i => i.Order.EventId)
            .ThenBy(i => i.Order.OrderNumber)
            .Select(i => new
            {
                i.OrderId,
                i.CategoryId,
                i.ArticleName,
                i.Quantity,
                i.UnitPrice,
                i.Status,
                i.IsDelivered,
                i.DeliveredAt
            })
            .ToListAsync();
        var sheetItems = workbook.AddWorksheet("Bestellpositionen");
        WriteHeader(sheetItems, "Bestellung", "Kategorie", "Artikel", "Menge",
            "Einzelpreis", "Zeilensumme", "Status", "Ausgeliefert", "Ausgeliefert am (UTC)");
        row = 2;
        // Each item is linked to its order only through orderById. Items whose order is not in the
        // map get an empty first column.
        foreach (var i in orderItems)
        {
            sheetItems.Cell(row, 1).SetValue(
                orderById.GetValueOrDefault(i.OrderId, string.Empty));
            sheetItems.Cell(row, 2).SetValue(
                categoryNames.GetValueOrDefault(i.CategoryId, string.Empty));
            sheetItems.Cell(row, 3).SetValue(i.ArticleName);
            sheetItems.Cell(row, 4).SetValue(i.Quantity);
            sheetItems.Cell(row, 5).SetValue(i.UnitPrice);
            // The line total is computed here and is not read from the database. For example, 3 ×
            // 4.50 gives 13.50.
            sheetItems.Cell(row, 6).SetValue(i.Quantity * i.UnitPrice);
            sheetItems.Cell(row, 7).SetValue(StatusText(i.Status));
            sheetItems.Cell(row, 8).SetValue(JaNein(i.IsDelivered));
            // When DeliveredAt is null, the delivery-time cell is left empty instead of being
            // given a default date.
            if (i.DeliveredAt is DateTime delivered)
                sheetItems.Cell(row, 9).SetValue(delivered);
            row++;
        }
        Finish(sheetItems);

        // The workbook is saved in full to memory, and ToArray copies the bytes out before the
        // stream is disposed.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// ClosedXML columns start at 1, so title index c goes to column c + 1. The header row is set
    /// in bold and frozen so it stays visible while the sheet scrolls.
    /// </summary>
    private static void WriteHeader(IXLWorksheet sheet, params string[] titles)
    {
        for (int c = 0; c < titles.Length; c++)
        {
            sheet.Cell(1, c + 1).SetValue(titles[c]);
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Must run after all rows are written. Running it earlier would size the columns to the header
    /// texts only.
    /// </summary>
    private static void Finish(IXLWorksheet sheet)
        => sheet.Columns().AdjustToContents();

    private static string JaNein(bool value) => value ? "ja" : "nein";

    private static string AktivText(bool active) => active ? "aktiv" : "inaktiv";

    /// <summary>
    /// Any EventStatus other than Open or Closed, including values added later, is shown as "In
    /// Planung".
    /// </summary>
    private static string StatusText(Common.Enums.EventStatus status) => status switch
    {
        Common.Enums.EventStatus.Open => "offen",
        Common.Enums.EventStatus.Closed => "geschlossen",
        _ => "In Planung",
    };

    /// <summary>
    /// Any OrderStatus not listed here is shown as "Neu".
    /// </summary>
    private static string StatusText(Common.Enums.OrderStatus status) => status switch
    {
        Common.Enums.OrderStatus.InProgress => "In Arbeit",
        Common.Enums.OrderStatus.Ready => "Fertig",
        Common.Enums.OrderStatus.Delivered => "Ausgeliefert",
        Common.Enums.OrderStatus.Cancelled => "Storniert",
        _ => "Neu",
    };

    /// <summary>
    /// Only InPreparation and Ready have their own text, and every other item status is shown as
    /// "Neu". Delivery is reported separately in the "Ausgeliefert" column.
    /// </summary>
    private static string StatusText(Common.Enums.OrderItemStatus status) => status switch
    {
        Common.Enums.OrderItemStatus.InPreparation => "In Arbeit",
        Common.Enums.OrderItemStatus.Ready => "Fertig",
        _ => "Neu",
    };
}
