using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public class EventService
{
    private readonly ApplicationDbContext _db;
    private readonly ITenantProvider _tenantProvider;

    /// <summary>
    /// Fallback currency when neither the caller nor the tenant provides a value.
    /// </summary>
    public const string DefaultCurrency = "CHF";

    public EventService(ApplicationDbContext db, ITenantProvider tenantProvider) { _db = db; _tenantProvider = tenantProvider; }

    /// <summary>
    /// Events are listed newest first.
    /// </summary>
    public async Task<List<Event>> GetEventsAsync() =>
        await _db.Events.AsNoTracking().OrderByDescending(e => e.EventDate).ToListAsync();

    public Task<int> CountEventsAsync() => _db.Events.CountAsync();

    /// <summary>
    /// The event is returned tracked, so callers such as the update can change it and save.
    /// </summary>
    public async Task<Event?> GetEventAsync(Guid id) =>
        await _db.Events.FirstOrDefaultAsync(e => e.Id == id);

    /// <summary>
    /// Whether delivery tracking and station tracking are switched on for the event.
    /// </summary>
    public async Task<(bool Enabled, bool StationEnabled)> GetTrackedStepsAsync(Guid id)
    {
        var flags = await _db.Events.AsNoTracking()
            .Where(e => e.Id == id)
            .Select(e => new { e.SkipDeliveryTracking, e.SkipStationTracking })
            .FirstOrDefaultAsync();
        // A missing event is treated as tracking-on.
        return flags is null
            ? (Enabled: true, StationEnabled: true)
            : (!flags.SkipDeliveryTracking, !flags.SkipStationTracking);
    }

    /// <summary>
    /// Delivery tracking is skipped whenever it is switched off itself or station
    /// tracking is skipped.
    /// </summary>
    private static bool ResolveDeliveryTracking(bool skipDeliveryTracking, bool skipStationTracking) =>
        skipDeliveryTracking || skipStationTracking;

    public async Task<ServiceResult<Event>> CreateEventAsync(string name, DateOnly eventDate, DateOnly? endDate, string? currency = null,
        bool skipDeliveryTracking = false, bool skipStationTracking = false)
    {
        // The dates are checked before anything is built, so an invalid range never reaches the
        // database.
        var (start, end, dateError) = NormalizeDates(eventDate, endDate);
        if (dateError is not null) return ServiceResult<Event>.Fail(dateError);

        var ev = new Event
        {
            Name = name.Trim(),
            EventDate = start,
            EndDate = end,
            // New events default to the tenant's currency (or CHF).
            Currency = NormalizeCurrency(currency) ?? await GetClubCurrencyAsync(),
            SkipDeliveryTracking = ResolveDeliveryTracking(skipDeliveryTracking, skipStationTracking),
            SkipStationTracking = skipStationTracking,
            Status = EventStatus.Draft,
        };
        _db.Events.Add(ev);
        await _db.SaveChangesAsync();
        return ServiceResult<Event>.Success(ev);
    }

    public async Task<ServiceResult> UpdateEventAsync(Guid id, string name, DateOnly eventDate, DateOnly? endDate, string? currency = null,
        bool skipDeliveryTracking = false, bool skipStationTracking = false)
    {
        var ev = await GetEventAsync(id);
        if (ev is null) return ServiceResult.Fail("Anlass nicht gefunden.");
        var (start, end, dateError) = NormalizeDates(eventDate, endDate);
        if (dateError is not null) return ServiceResult.Fail(dateError);
        ev.Name = name.Trim();
        ev.EventDate = start;
        ev.EndDate = end;
        // Keep the current currency when none is given.
        var normalized = NormalizeCurrency(currency);
        if (normalized is not null) ev.Currency = normalized;
        // Stored flags never combine a skipped station step with tracked delivery. Example:
        // skipStationTracking true and skipDeliveryTracking false store both as true.
        ev.SkipDeliveryTracking = ResolveDeliveryTracking(skipDeliveryTracking, skipStationTracking);
        ev.SkipStationTracking = skipStationTracking;
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>
    /// Upper-cases a currency code; empty/blank counts as "not specified" so the
    /// caller can fall back to another value.
    /// </summary>
    private static string? NormalizeCurrency(string? currency) =>
        string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();

    /// <summary>
    /// The tenant's configured currency, falling back to CHF when the club has none set
    /// or there is no resolved club context.
    /// </summary>
    private async Task<string> GetClubCurrencyAsync()
    {
        var tenantId = _tenantProvider.TenantId;
        // Without a tenant no query is made and the default applies.
        var currency = tenantId.HasValue
            ? await _db.Tenants.AsNoTracking()
                .Where(t => t.Id == tenantId)
                .Select(t => t.Currency)
                .FirstOrDefaultAsync()
            : null;
        return string.IsNullOrWhiteSpace(currency) ? DefaultCurrency : currency;
    }

    /// <summary>
    /// Normalizes the start/end dates: a missing end date defaults to the start date and an
    /// end date before the start date is rejected with an error message.
    /// </summary>
    private static (DateOnly Start, DateOnly End, string? Error) NormalizeDates(DateOnly start, DateOnly? endDate)
    {
        var end = endDate ?? start;
        // An end date equal to the start date is valid, giving a one-day event. The dates are also
        // returned on error, but callers stop as soon as Error is set.
        return end < start
            ? (start, end, "Das Bis-Datum darf nicht vor dem Von-Datum liegen.")
            : (start, end, null);
    }

    /// <summary>
    /// Deletes an event together with its orders, articles, stations, tables and
    /// payment methods, wrapped in a single transaction.
    /// </summary>
    public async Task DeleteEventAsync(Guid id)
    {
        // If any delete throws, the transaction is disposed without a commit and none of the
        // earlier deletes remain.
        await using var tx = await _db.Database.BeginTransactionAsync();
        // Bulk DELETEs execute in the database, NOT through the change tracker.

        // Order items/orders first, so the event's tables and stations become deletable.
        var orderIds = await _db.Orders.Where(o => o.EventId == id).Select(o => o.Id).ToListAsync();
        // Station ids are read before any delete runs, because once the stations are gone their
        // category links can no longer be found by event.
        var stationIds = await _db.Stations.Where(s => s.EventId == id).Select(s => s.Id).ToListAsync();

        // Items are matched through the order ids read above, so they must be deleted before the
        // orders themselves.
        await _db.OrderItems.Where(oi => orderIds.Contains(oi.OrderId)).ExecuteDeleteAsync();
        await _db.Orders.Where(o => o.EventId == id).ExecuteDeleteAsync();

        // Leaf rows (station -> category links must go before their station).
        await _db.EventArticles.Where(ea => ea.EventId == id).ExecuteDeleteAsync();
        await _db.StationCategories.Where(sc => stationIds.Contains(sc.StationId)).ExecuteDeleteAsync();
        await _db.Stations.Where(s => s.EventId == id).ExecuteDeleteAsync();
        await _db.Tables.Where(t => t.EventId == id).ExecuteDeleteAsync();
        await _db.EventPaymentMethods.Where(ep => ep.EventId == id).ExecuteDeleteAsync();

        // Finally the event itself.
        await _db.Events.Where(e => e.Id == id).ExecuteDeleteAsync();
        await tx.CommitAsync();
    }

    /// <summary>
    /// Duplicates an event with its article menu, tables, payment methods and stations
    /// (returns the new copy; null if the source does not exist).
    /// </summary>
    public async Task<Event?> DuplicateEventAsync(Guid eventId, string newName)
    {
        var original = await GetEventAsync(eventId);
        if (original is null) return null;

        var copy = new Event
        {
            Name = string.IsNullOrWhiteSpace(newName) ? original.Name + " - Kopie" : newName.Trim(),
            EventDate = original.EventDate,
            EndDate = original.EndDate,
            Currency = original.Currency,
            SkipDeliveryTracking = original.SkipDeliveryTracking,
            SkipStationTracking = original.SkipStationTracking,
            Status = EventStatus.Draft,
        };
        _db.Events.Add(copy);
        // The copy's Id is used as EventId for every row added below.
        await _db.SaveChangesAsync();

        // The copy starts with each article's planned quantity: the original's
        // configured stock plus what has already been sold.
        var planned = await PlannedQuantitiesAsync(eventId);
        var originalArticles = await _db.EventArticles.Where(e => e.EventId == eventId).ToListAsync();
        foreach (var ea in originalArticles)
        {
            _db.EventArticles.Add(new EventArticle
            {
                EventId = copy.Id, ArticleId = ea.ArticleId, Price = ea.Price,
                AvailableQuantity = planned.TryGetValue(ea.Id, out var set) ? set : ea.AvailableQuantity,
                SortOrder = ea.SortOrder, IsAvailable = ea.IsAvailable,
            });
        }
        foreach (var t in await _db.Tables.Where(t => t.EventId == eventId).ToListAsync())
            _db.Tables.Add(new Table { EventId = copy.Id, Label = t.Label });
        foreach (var ep in await _db.EventPaymentMethods.Where(e => e.EventId == eventId).ToListAsync())
            _db.EventPaymentMethods.Add(new EventPaymentMethod { EventId = copy.Id, PaymentMethodId = ep.PaymentMethodId });
        // Categories are loaded with the station so that its category links are copied too. The
        // new links join the new station through the navigation.
        foreach (var s in await _db.Stations.Include(s => s.Categories).Where(s => s.EventId == eventId).ToListAsync())
        {
            var dup = new Station { EventId = copy.Id, Name = s.Name };
            foreach (var sc in s.Categories) dup.Categories.Add(new StationCategory { CategoryId = sc.CategoryId });
            _db.Stations.Add(dup);
        }
        await _db.SaveChangesAsync();
        return copy;
    }

    /// <summary>
    /// The planned quantity of each of the event's articles: the configured
    /// <c>AvailableQuantity</c> plus the quantity already ordered in non-cancelled
    /// orders, keyed by the event article id.
    /// </summary>
    private async Task<Dictionary<Guid, int>> PlannedQuantitiesAsync(Guid eventId)
    {
        // Items of cancelled orders do not count as sold. Example: AvailableQuantity 20 with 30
        // sold in open orders and 5 in cancelled ones gives a planned quantity of 50.
        var soldByArticle = await _db.OrderItems
            .Where(i => i.Order.EventId == eventId && i.Order.Status != OrderStatus.Cancelled)
            .GroupBy(i => i.EventArticleId)
            .Select(g => new { EventArticleId = g.Key, Quantity = g.Sum(i => i.Quantity) })
            .ToListAsync();

        var planned = await _db.EventArticles
            .Where(e => e.EventId == eventId)
            .ToDictionaryAsync(e => e.Id, e => e.AvailableQuantity);
        // Sold quantities are added only to articles on this event's menu; any other key in the
        // sums is ignored.
        foreach (var sold in soldByArticle)
            if (planned.ContainsKey(sold.EventArticleId))
                planned[sold.EventArticleId] += sold.Quantity;
        return planned;
    }

    public async Task SetStatusAsync(Guid id, EventStatus status)
    {
        var ev = await GetEventAsync(id);
        // A missing event is ignored without any error.
        if (ev is null) return;
        ev.Status = status;
        await _db.SaveChangesAsync();
    }

    // Tables ---------------------------------------------------------------
    public async Task<List<Table>> GetTablesAsync(Guid eventId) =>
        await _db.Tables.AsNoTracking().Where(t => t.EventId == eventId).OrderBy(t => t.Label).ToListAsync();

    public async Task<Table?> GetTableAsync(Guid id) =>
        await _db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id);

    public async Task AddTableAsync(Guid eventId, string label)
    {
        _db.Tables.Add(new Table { EventId = eventId, Label = label.Trim() });
        await _db.SaveChangesAsync();
    }

    // Tables are numbered "<prefix> 001", "<prefix> 002", ... with three-digit
    // zero padding. Existing labels are not checked.
    public async Task AddTablesBulkAsync(Guid eventId, string prefix, int count)
    {
        // A count of zero or below adds no tables.
        for (var i = 1; i <= count; i++)
        {
            // The format pads to at least three digits. Example: prefix "Tisch" gives "Tisch 007"
            // for 7 and "Tisch 1000" for 1000.
            var label = $"{prefix.Trim()} {i:000}";
            _db.Tables.Add(new Table { EventId = eventId, Label = label });
        }
        await _db.SaveChangesAsync();
    }

    public async Task<ServiceResult> DeleteTableAsync(Guid id)
    {
        var table = await _db.Tables.FirstOrDefaultAsync(t => t.Id == id);
        // Deleting a table that does not exist counts as success.
        if (table is null) return ServiceResult.Success();
        // Any order on the table blocks deletion, whatever the order's status.
        if (await _db.Orders.AnyAsync(o => o.TableId == id))
            return ServiceResult.Fail("Der Tisch hat bereits Bestellungen und kann nicht gelöscht werden.");
        _db.Tables.Remove(table);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    public async Task<ServiceResult> DeleteAllTablesAsync(Guid eventId)
    {
        // Any order for the event blocks the delete, even when some tables have none.
        if (await _db.Orders.AnyAsync(o => o.EventId == eventId))
            return ServiceResult.Fail("Es bestehen bereits Bestellungen für diesen Anlass – die Tische können nicht gelöscht werden.");
        // This bulk delete runs in the database and bypasses the change tracker.
        await _db.Tables.Where(t => t.EventId == eventId).ExecuteDeleteAsync();
        return ServiceResult.Success();
    }

    // Stations -------------------------------------------------------------
    public async Task<List<Station>> GetStationsAsync(Guid eventId) =>
        await _db.Stations.AsNoTracking().Include(s => s.Categories)
            .Where(s => s.EventId == eventId).OrderBy(s => s.Name).ToListAsync();

    public async Task<Station?> GetStationAsync(Guid id) =>
        await _db.Stations.Include(s => s.Categories).FirstOrDefaultAsync(s => s.Id == id);

    public async Task<Station> CreateStationAsync(Guid eventId, string name, IEnumerable<Guid> categoryIds)
    {
        var station = new Station { EventId = eventId, Name = name.Trim() };
        // Distinct stops a repeated category id from producing two links to the same category.
        foreach (var c in categoryIds.Distinct())
            station.Categories.Add(new StationCategory { CategoryId = c });
        _db.Stations.Add(station);
        await _db.SaveChangesAsync();
        return station;
    }

    public async Task UpdateStationCategoriesAsync(Guid stationId, string name, IEnumerable<Guid> categoryIds)
    {
        // Categories must be loaded here so that Clear below sees and removes the existing links.
        var station = await GetStationAsync(stationId);
        if (station is null) return;
        station.Name = name.Trim();
        station.Categories.Clear(); // removes links without affecting articles
        foreach (var c in categoryIds.Distinct())
            station.Categories.Add(new StationCategory { CategoryId = c });
        await _db.SaveChangesAsync();
    }

    public async Task DeleteStationAsync(Guid id)
    {
        var station = await _db.Stations.FirstOrDefaultAsync(s => s.Id == id);
        if (station is null) return;
        _db.Stations.Remove(station);
        await _db.SaveChangesAsync();
    }

    // EventArticles ---------------------------------------------------------
    // The menu card is grouped by its category's own SortOrder first,
    // then alphabetically by category name, and within a category by the
    // persisted SortOrder (added items start at the category end), with article name
    // as the final tie-breaker.
    public async Task<List<EventArticle>> GetEventArticlesAsync(Guid eventId) =>
        await _db.EventArticles.AsNoTracking().Include(ea => ea.Article).ThenInclude(a => a.Category)
            .Where(ea => ea.EventId == eventId)
            .OrderBy(ea => ea.Article.Category.SortOrder)
            .ThenBy(ea => ea.Article.Category.Name)
            .ThenBy(ea => ea.SortOrder)
            .ThenBy(ea => ea.Article.Name)
            .ToListAsync();

    public async Task<EventArticle?> GetEventArticleAsync(Guid id) =>
        await _db.EventArticles.AsNoTracking().Include(ea => ea.Article).ThenInclude(a => a.Category)
            .FirstOrDefaultAsync(ea => ea.Id == id);

    public async Task<ServiceResult> AddEventArticleAsync(Guid eventId, Guid articleId, decimal price, int quantity)
    {
        // An article can be on an event's menu only once.
        if (await _db.EventArticles.AnyAsync(ea => ea.EventId == eventId && ea.ArticleId == articleId))
            return ServiceResult.Fail("Dieser Artikel ist dem Anlass bereits zugeordnet.");

        // Inactive articles are not added to an event menu.
        var article = await _db.Articles.FirstOrDefaultAsync(a => a.Id == articleId);
        if (article is null) return ServiceResult.Fail("Artikel nicht gefunden.");
        if (!article.IsActive) return ServiceResult.Fail("Dieser Artikel ist nicht aktiv und kann nicht zur Menükarte hinzugefügt werden.");
        // Numbering is per category. An empty category yields 0, so its first article gets 1, and
        // a category whose highest value is 4 gives the new article 5.
        var maxSort = await _db.EventArticles.Where(ea => ea.EventId == eventId && ea.Article.CategoryId == article.CategoryId)
            .MaxAsync(ea => (int?)ea.SortOrder) ?? 0;
        _db.EventArticles.Add(new EventArticle
        {
            EventId = eventId, ArticleId = articleId, Price = price, AvailableQuantity = quantity,
            IsAvailable = true, SortOrder = maxSort + 1,
        });
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    // Steps an event article up or down within its own category in the menu
    // card. SortOrder is only relative to the category, so only neighbours of
    // the same category are swapped; no-op at either end.
    public async Task MoveEventArticleAsync(Guid id, bool up)
    {
        var ea = await _db.EventArticles.Include(e => e.Article).FirstOrDefaultAsync(e => e.Id == id);
        if (ea is null) return;
        // This must match the menu card's order within a category (SortOrder, then name), or a
        // move would swap articles that are not neighbours on the card.
        var list = await _db.EventArticles.Include(e => e.Article)
            .Where(e => e.EventId == ea.EventId && e.Article.CategoryId == ea.Article.CategoryId)
            .OrderBy(e => e.SortOrder).ThenBy(e => e.Article.Name).ToListAsync();
        var index = list.FindIndex(e => e.Id == id);
        var target = up ? index - 1 : index + 1;
        if (target < 0 || target >= list.Count) return;
        (list[index], list[target]) = (list[target], list[index]);
        // The whole category is renumbered 1..n after the swap, so gaps or ties from earlier
        // inserts disappear. Example: SortOrders 1, 1, 3 become 1, 2, 3.
        for (var i = 0; i < list.Count; i++) list[i].SortOrder = i + 1;
        await _db.SaveChangesAsync();
    }

    public async Task UpdateEventArticleAsync(Guid id, decimal price, int quantity, bool isAvailable)
    {
        var ea = await _db.EventArticles.FirstOrDefaultAsync(e => e.Id == id);
        if (ea is null) return;
        ea.Price = price;
        ea.AvailableQuantity = quantity;
        ea.IsAvailable = isAvailable;
        await _db.SaveChangesAsync();
    }

    public async Task<ServiceResult> RemoveEventArticleAsync(Guid id)
    {
        var ea = await _db.EventArticles.FirstOrDefaultAsync(e => e.Id == id);
        // Removing an article that is not on the menu counts as success.
        if (ea is null) return ServiceResult.Success();
        // Any order item blocks removal, including items of cancelled orders, even though
        // cancelled orders do not count toward planned quantities.
        if (await _db.OrderItems.AnyAsync(oi => oi.EventArticleId == id))
            return ServiceResult.Fail("Dieser Artikel wurde bereits bestellt und kann nicht von der Menükarte entfernt werden.");
        _db.EventArticles.Remove(ea);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
