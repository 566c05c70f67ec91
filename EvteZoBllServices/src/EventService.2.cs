/*
 * Manages events and their per-event setup: tables, stations with their category links, and the
 * menu of event articles with price, stock and display order. Every method works through the one
 * injected ApplicationDbContext, either by changing tracked entities and calling SaveChangesAsync
 * or by issuing ExecuteDeleteAsync statements that run straight in the database. Creating and
 * editing an event both pass the dates through NormalizeDates, while deleting and duplicating walk
 * the dependent tables of an event. Rule violations come back as ServiceResult.Fail messages, and
 * several methods simply return when the id is unknown.
 */
using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// CRUD + Workflow für Anlässe und deren Konfigurationsbereiche (Tische, Stationen, Artikelbestand).
/// </summary>
public class EventService(ApplicationDbContext db)
{
    /// <summary>Obergrenze für ein Bis-Datum: heute + N Tage.</summary>
    public const int MaxFutureDays = 14;

    /// <summary>
    /// Newest event date first; the entities are untracked, so changes made to them by a caller are
    /// never saved.
    /// </summary>
    public async Task<List<Event>> GetEventsAsync() =>
        await db.Events.AsNoTracking().OrderByDescending(e => e.EventDate).ToListAsync();

    /// <summary>Anzahl aller Anlässe – für den Datenbankstand auf der Wartungsseite.</summary>
    public Task<int> CountEventsAsync() => db.Events.CountAsync();

    /// <summary>
    /// Tracked on purpose, so UpdateEventAsync and SetStatusAsync can change the result and persist
    /// it with SaveChangesAsync; yields null for an unknown id.
    /// </summary>
    public async Task<Event?> GetEventAsync(Guid id) => await db.Events.FirstOrDefaultAsync(e => e.Id == id);

    public async Task<ServiceResult<Event>> CreateEventAsync(string name, DateOnly eventDate, DateOnly? endDate)
    {
        // Dates are checked before anything is added, so an invalid range writes nothing.
        var (start, end, error) = NormalizeDates(eventDate, endDate);
        if (error is not null)
        {
            return ServiceResult<Event>.Fail(error);
        }

        // A new event always starts in EventStatus.Manage; only SetStatusAsync changes the status
        // later.
        var e = new Event { Name = name.Trim(), EventDate = start, EndDate = end, Status = EventStatus.Manage };
        db.Events.Add(e);
        await db.SaveChangesAsync();
        return ServiceResult<Event>.Success(e);
    }

    /// <summary>
    /// Bearbeitet einen bestehenden Anlass. Der Modus wird hier bewusst nicht verändert
    /// (dafür gibt es SetStatusAsync). Die Datums-Regeln sind dieselben wie beim Anlegen.
    /// </summary>
    public async Task<ServiceResult> UpdateEventAsync(Guid id, string name, DateOnly eventDate, DateOnly? endDate)
    {
        var e = await GetEventAsync(id);
        if (e is null)
        {
            return ServiceResult.Fail("Anlass nicht gefunden.");
        }

        // The lookup comes first, so an unknown id is reported as not found even when the dates
        // are also invalid.
        var (start, end, error) = NormalizeDates(eventDate, endDate);
        if (error is not null)
        {
            return ServiceResult.Fail(error);
        }

        e.Name = name.Trim();
        e.EventDate = start;
        e.EndDate = end;
        await db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>
    /// Von-/Bis-Datum der Anlass-Bearbeitung normalisieren und prüfen: fehlt das Bis-Datum,
    /// gilt der Einzeltag (Von-Datum); es darf nicht vor dem Von-Datum liegen und
    /// nicht mehr als <see cref="MaxFutureDays"/> Tage in der Zukunft.
    /// </summary>
    private static (DateOnly Start, DateOnly End, string? Error) NormalizeDates(DateOnly start, DateOnly? endDate)
    {
        // A missing end date makes it a single-day event. Example with today as day T: start T+3
        // and no end gives end T+3, while an end of T+15 fails because maxEnd is T+14. Start is
        // never checked directly and may lie in the past; it can only be later than maxEnd if end
        // is too.
        var end = endDate ?? start;
        if (end < start)
        {
            return (start, end, "Das Bis-Datum darf nicht vor dem Von-Datum liegen.");
        }

        // The limit is based on DateTime.Today, the local date of the machine running the code.
        var maxEnd = DateOnly.FromDateTime(DateTime.Today).AddDays(MaxFutureDays);
        if (end > maxEnd)
        {
            return (start, end, $"Das Bis-Datum darf höchstens {MaxFutureDays} Tage in der Zukunft liegen.");
        }

        // On error the dates are still returned, but both callers only read the error.
        return (start, end, null);
    }

    /// <summary>
    /// Löscht einen Anlass samt aller Konfiguration und Bestellungen. Die abhängigen Tabellen
    /// (OrderItem/Order/Station/...) werden per Bulk-Delete geräumt –
    /// in der richtigen Reihenfolge und transaktional.
    /// </summary>
    public async Task DeleteEventAsync(Guid id)
    {
        // With await using, leaving the method before CommitAsync disposes the transaction without
        // committing, so the deletes below are applied together or not at all.
        await using var tx = await db.Database.BeginTransactionAsync();
        // Order items and station categories are matched through these id lists instead of an
        // event id, so the ids are read before their parent rows are removed.
        var orderIds = await db.Orders.Where(o => o.EventId == id).Select(o => o.Id).ToListAsync();
        var stationIds = await db.Stations.Where(s => s.EventId == id).Select(s => s.Id).ToListAsync();

        // Rows that point to other rows go first: order items before orders, station categories
        // before stations, and the event row last. These bulk deletes skip the change tracker, so
        // entities of this event already loaded in the context stay there.
        await db.OrderItems.Where(oi => orderIds.Contains(oi.OrderId)).ExecuteDeleteAsync();
        await db.Orders.Where(o => o.EventId == id).ExecuteDeleteAsync();
        await db.EventArticles.Where(ea => ea.EventId == id).ExecuteDeleteAsync();
        await db.StationCategories.Where(sc => stationIds.Contains(sc.StationId)).ExecuteDeleteAsync();
        await db.Stations.Where(s => s.EventId == id).ExecuteDeleteAsync();
        await db.Tables.Where(t => t.EventId == id).ExecuteDeleteAsync();
        await db.EventPaymentMethods.Where(ep => ep.EventId == id).ExecuteDeleteAsync();
        // For an unknown id every statement deletes nothing and the empty transaction still
        // commits.
        await db.Events.Where(e => e.Id == id).ExecuteDeleteAsync();

        await tx.CommitAsync();
    }

    /// <summary>
    /// Kopiert einen Anlass inkl. Konfiguration (Artikelbestand, Tische, Zahlarten, Stationen) in einen
    /// neuen Anlass – optional mit eigenem Namen.
    /// </summary>
    public async Task<Event?> DuplicateEventAsync(Guid eventId, string newName)
    {
        var source = await GetEventAsync(eventId);
        if (source is null)
        {
            return null;
        }

        // A blank or whitespace newName yields the source name plus " - Kopie", for example "X"
        // becomes "X - Kopie".
        var name = string.IsNullOrWhiteSpace(newName) ? $"{source.Name} - Kopie" : newName.Trim();
        // The dates are copied as they are, without NormalizeDates, so the copy can carry dates
        // that CreateEventAsync would reject. The status is reset to Manage.
        var copy = new Event { Name = name, EventDate = source.EventDate, EndDate = source.EndDate, Status = EventStatus.Manage };
        db.Events.Add(copy);
        // The event is saved separately from its configuration, so if the second save fails the
        // copy exists without articles, tables, payment methods or stations.
        await db.SaveChangesAsync();

        // The menu is copied with price, stock, sort order and availability; orders are not
        // copied.
        foreach (var ea in await db.EventArticles.Where(e => e.EventId == eventId).ToListAsync())
        {
            db.EventArticles.Add(new EventArticle
            {
                EventId = copy.Id,
                ArticleId = ea.ArticleId,
                Price = ea.Price,
                AvailableQuantity = ea.AvailableQuantity,
                SortOrder = ea.SortOrder,
                IsAvailable = ea.IsAvailable
            });
        }
        foreach (var t in await db.Tables.Where(t => t.EventId == eventId).ToListAsync())
        {
            db.Tables.Add(new Table { EventId = copy.Id, Label = t.Label });
        }
        foreach (var ep in await db.EventPaymentMethods.Where(e => e.EventId == eventId).ToListAsync())
        {
            db.EventPaymentMethods.Add(new EventPaymentMethod { EventId = copy.Id, PaymentMethodId = ep.PaymentMethodId });
        }
        // Include loads the category links so each new station gets the same categories; the new
        // links are attached only through the station's Categories collection.
        foreach (var s in await db.Stations.Include(s => s.Categories).Where(s => s.EventId == eventId).ToListAsync())
        {
            var station = new Station { EventId = copy.Id, Name = s.Name };
            foreach (var sc in s.Categories)
            {
                station.Categories.Add(new StationCategory { CategoryId = sc.CategoryId });
            }

            db.Stations.Add(station);
        }

        await db.SaveChangesAsync();
        return copy;
    }

    /// <summary>
    /// An unknown id is ignored, and any status may be set from any other.
    /// </summary>
    public async Task SetStatusAsync(Guid id, EventStatus status)
    {
        var e = await GetEventAsync(id);
        if (e is null)
        {
            return;
        }
        e.Status = status;
        await db.SaveChangesAsync();
    }

    // ---- Tische ----

    public async Task<List<Table>> GetTablesAsync(Guid eventId) =>
        await db.Tables.AsNoTracking().Where(t => t.EventId == eventId).OrderBy(t => t.Label).ToListAsync();

    public async Task<Table?> GetTableAsync(Guid id) => await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);

    /// <summary>
    /// Labels are not checked for duplicates.
    /// </summary>
    public async Task AddTableAsync(Guid eventId, string label)
    {
        db.Tables.Add(new Table { EventId = eventId, Label = label.Trim() });
        await db.SaveChangesAsync();
    }

    /// <summary>Legt N Tische mit automatischer Bezeichnung an (Prefix + laufende Nummer).</summary>
    public async Task AddTablesBulkAsync(Guid eventId, string prefix, int count)
    {
        // Example: prefix " Tisch " and count 3 give "Tisch 001", "Tisch 002", "Tisch 003". The
        // three-digit padding keeps GetTablesAsync's text sort in numeric order up to 999, and a
        // count of zero or less adds nothing. Existing labels are not checked, so a second run
        // creates the same labels again.
        for (var i = 1; i <= count; i++)
        {
            db.Tables.Add(new Table { EventId = eventId, Label = $"{prefix.Trim()} {i:000}" });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// A table that does not exist counts as already deleted.
    /// </summary>
    public async Task<ServiceResult> DeleteTableAsync(Guid id)
    {
        var table = await db.Tables.FirstOrDefaultAsync(t => t.Id == id);
        if (table is null)
        {
            return ServiceResult.Success();
        }
        // Any order referencing the table blocks the delete.
        if (await db.Orders.AnyAsync(o => o.TableId == id))
        {
            return ServiceResult.Fail("Der Tisch hat bereits Bestellungen und kann nicht gelöscht werden.");
        }
        db.Tables.Remove(table);
        await db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Löscht alle Tische eines Anlasses in einem Zug (nur solange es noch keine Bestellungen gibt).</summary>
    public async Task<ServiceResult> DeleteAllTablesAsync(Guid eventId)
    {
        // Stricter than DeleteTableAsync: any order of the event blocks it, even one without a
        // table. The bulk delete runs directly, without SaveChangesAsync.
        if (await db.Orders.AnyAsync(o => o.EventId == eventId))
        {
            return ServiceResult.Fail("Es bestehen bereits Bestellungen für diesen Anlass – die Tische können nicht gelöscht werden.");
        }
        await db.Tables.Where(t => t.EventId == eventId).ExecuteDeleteAsync();
        return ServiceResult.Success();
    }

    // ---- Stationen ----

    public async Task<List<Station>> GetStationsAsync(Guid eventId) =>
        await db.Stations.AsNoTracking().Include(s => s.Categories).Where(s => s.EventId == eventId).OrderBy(s => s.Name).ToListAsync();

    /// <summary>
    /// Tracked and with categories, so UpdateStationCategoriesAsync can edit the collection in
    /// place.
    /// </summary>
    public async Task<Station?> GetStationAsync(Guid id) =>
        await db.Stations.Include(s => s.Categories).FirstOrDefaultAsync(s => s.Id == id);

    public async Task<Station> CreateStationAsync(Guid eventId, string name, IEnumerable<Guid> categoryIds)
    {
        var station = new Station { EventId = eventId, Name = name.Trim() };
        // Distinct keeps repeated ids from creating duplicate links; an empty sequence gives a
        // station without categories.
        foreach (var cid in categoryIds.Distinct())
        {
            station.Categories.Add(new StationCategory { CategoryId = cid });
        }
        db.Stations.Add(station);
        await db.SaveChangesAsync();
        return station;
    }

    public async Task UpdateStationCategoriesAsync(Guid stationId, string name, IEnumerable<Guid> categoryIds)
    {
        var station = await GetStationAsync(stationId);
        if (station is null)
        {
            return;
        }
        station.Name = name.Trim();
        // The whole category set is replaced: even categories that remain are added back as new
        // link objects.
        station.Categories.Clear();
        foreach (var cid in categoryIds.Distinct())
        {
            station.Categories.Add(new StationCategory { CategoryId = cid });
        }
        await db.SaveChangesAsync();
    }

    public async Task DeleteStationAsync(Guid id)
    {
        // Unlike tables, stations are deleted without checking for orders.
        var s = await db.Stations.FirstOrDefaultAsync(x => x.Id == id);
        if (s is null)
        {
            return;
        }
        db.Stations.Remove(s);
        await db.SaveChangesAsync();
    }

    // ---- Artikelbestand des Anlasses ----

    public async Task<List<EventArticle>> GetEventArticlesAsync(Guid eventId) =>
        await db.EventArticles.AsNoTracking()
            .Include(ea => ea.Article).ThenInclude(a => a.Category)
            .Where(ea => ea.EventId == eventId)
            .OrderBy(ea => ea.Article.Category.SortOrder).ThenBy(ea => ea.Article.Category.Name).ThenBy(ea => ea.SortOrder).ThenBy(ea => ea.Article.Name)
            .ToListAsync();

    public async Task<EventArticle?> GetEventArticleAsync(Guid id) =>
        await db.EventArticles.AsNoTracking().Include(ea => ea.Article).ThenInclude(a => a.Category).FirstOrDefaultAsync(ea => ea.Id == id);

    public async Task<ServiceResult> AddEventArticleAsync(Guid eventId, Guid articleId, decimal price, int quantity)
    {
        // Each article may appear once per event.
        if (await db.EventArticles.AnyAsync(ea => ea.EventId == eventId && ea.ArticleId == articleId))
        {
            return ServiceResult.Fail("Dieser Artikel ist dem Anlass bereits zugeordnet.");
        }

        var article = await db.Articles.FirstOrDefaultAsync(a => a.Id == articleId);
        if (article is null)
        {
            return ServiceResult.Fail("Artikel nicht gefunden.");
        }
        if (!article.IsActive)
        {
            return ServiceResult.Fail("Dieser Artikel ist nicht aktiv und kann nicht zur Menükarte hinzugefügt werden.");
        }

        // Sort order is numbered per category within the event. The int? cast lets MaxAsync return
        // null for an empty category, so the first article gets 1; existing orders 1, 2, 4 give
        // the new one 5.
        var maxSort = await db.EventArticles
            .Where(ea => ea.EventId == eventId && ea.Article.CategoryId == article.CategoryId)
            .MaxAsync(ea => (int?)ea.SortOrder) ?? 0;

        db.EventArticles.Add(new EventArticle { EventId = eventId, ArticleId = articleId, Price = price, AvailableQuantity = quantity, IsAvailable = true, SortOrder = maxSort + 1 });
        await db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Tauscht die Anzeige-Reihenfolge des Artikels mit dem in der Sortierung benachbarten Artikel derselben Kategorie.</summary>
    public async Task MoveEventArticleAsync(Guid id, bool up)
    {
        // The article is loaded so its CategoryId can select the sibling rows.
        var current = await db.EventArticles.Include(e => e.Article).FirstOrDefaultAsync(e => e.Id == id);
        if (current is null)
        {
            return;
        }

        // Ordering by SortOrder and then article name matches GetEventArticlesAsync within a
        // category, so "up" and "down" follow what is displayed.
        var all = await db.EventArticles.Include(e => e.Article)
            .Where(e => e.EventId == current.EventId && e.Article.CategoryId == current.Article.CategoryId)
            .OrderBy(e => e.SortOrder).ThenBy(e => e.Article.Name).ToListAsync();

        var index = all.FindIndex(e => e.Id == id);
        // Example: A(1), B(3), C(3), moving C up swaps indexes 2 and 1, giving A, C, B, which the
        // loop renumbers 1, 2, 3; gaps and ties are repaired on every move.
        var swapIndex = up ? index - 1 : index + 1;
        // The first entry cannot move up and the last cannot move down; the call does nothing.
        if (swapIndex < 0 || swapIndex >= all.Count)
        {
            return;
        }

        (all[index], all[swapIndex]) = (all[swapIndex], all[index]);
        for (var i = 0; i < all.Count; i++)
        {
            all[i].SortOrder = i + 1;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Aktualisiert Preis, Bestand und Sichtbarkeit einer Menükarten-Position.
    /// </summary>
    public async Task UpdateEventArticleAsync(Guid id, decimal price, int quantity, bool isAvailable)
    {
        // Price and quantity are stored without range checks, and an unknown id is ignored.
        var ea = await db.EventArticles.FirstOrDefaultAsync(e => e.Id == id);
        if (ea is null)
        {
            return;
        }
        ea.Price = price;
        ea.AvailableQuantity = quantity;
        ea.IsAvailable = isAvailable;
        await db.SaveChangesAsync();
    }

    public async Task<ServiceResult> RemoveEventArticleAsync(Guid id)
    {
        var ea = await db.EventArticles.FirstOrDefaultAsync(e => e.Id == id);
        if (ea is null)
        {
            return ServiceResult.Success();
        }
        // An article referenced by any order item stays on the menu; it can still be hidden
        // through UpdateEventArticleAsync.
        if (await db.OrderItems.AnyAsync(oi => oi.EventArticleId == id))
        {
            return ServiceResult.Fail("Dieser Artikel wurde bereits bestellt und kann nicht von der Menükarte entfernt werden.");
        }
        db.EventArticles.Remove(ea);
        await db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
