/*
 * Manages the list of payment methods and their assignment to events, reading and writing through
 * the EF Core context. Every list comes back ordered by SortOrder and then by Name. MoveAsync and
 * SetEventMethodsAsync work on tracked entities and commit them with one SaveChangesAsync call, as
 * do the create, update and delete methods. Deletion is refused while an event assignment or an
 * order still refers to the method. The event queries differ only in whether inactive methods are
 * included.
 */
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

public class PaymentMethodService
{
    private readonly ApplicationDbContext _db;

    public PaymentMethodService(ApplicationDbContext db) => _db = db;

    /// <summary>
    /// Name breaks ties, so methods that share a SortOrder still come out in a stable order.
    /// </summary>
    public async Task<List<PaymentMethod>> GetAllAsync() =>
        await _db.PaymentMethods.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync();

    public async Task<List<PaymentMethod>> GetActiveAsync() =>
        await _db.PaymentMethods.Where(p => p.IsActive).OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync();

    public Task<int> CountAsync() => _db.PaymentMethods.CountAsync();

    /// <summary>
    /// Returns a tracked entity, so the changes UpdateAsync and DeleteAsync make to it are saved by
    /// their SaveChangesAsync call.
    /// </summary>
    public async Task<PaymentMethod?> GetAsync(Guid id) =>
        await _db.PaymentMethods.FirstOrDefaultAsync(p => p.Id == id);

    public async Task<PaymentMethod> CreateAsync(string name, bool isActive)
    {
        // The nullable cast turns an empty table into null and so 0, giving the first method
        // SortOrder 1; with a current maximum of 4 the new method gets 5.
        int sort = (await _db.PaymentMethods.MaxAsync(p => (int?)p.SortOrder) ?? 0) + 1;
        var method = new PaymentMethod { Name = name.Trim(), SortOrder = sort, IsActive = isActive };
        _db.PaymentMethods.Add(method);
        await _db.SaveChangesAsync();
        return method;
    }

    public async Task UpdateAsync(Guid id, string name, bool isActive)
    {
        var method = await GetAsync(id);
        // An unknown id is ignored without any error.
        if (method == null) return;
        method.Name = name.Trim();
        method.IsActive = isActive;
        await _db.SaveChangesAsync();
    }

    /// <summary>Rückt ein Zahlungsmittel um eine Position nach oben bzw. unten.</summary>
    public async Task MoveAsync(Guid id, bool up)
    {
        // Loads every method in display order as tracked entities, so the renumbering below is
        // saved.
        var methods = await GetAllAsync();
        int index = methods.FindIndex(p => p.Id == id);
        if (index < 0) return;
        int target = up ? index - 1 : index + 1;
        // Moving the first entry up or the last entry down does nothing.
        if (target < 0 || target >= methods.Count) return;

        (methods[index], methods[target]) = (methods[target], methods[index]);
        // After the swap the whole list is renumbered 1..n, which also removes gaps and
        // duplicates; for example A:1, B:5, C:5 with C moved up becomes A:1, C:2, B:3.
        for (int i = 0; i < methods.Count; i++)
            methods[i].SortOrder = i + 1;
        await _db.SaveChangesAsync();
    }

    public async Task<ServiceResult> DeleteAsync(Guid id)
    {
        var method = await GetAsync(id);
        // A missing id counts as already deleted and reports success.
        if (method == null) return ServiceResult.Success();
        // Event assignments are checked before orders, so a method that has both gets the
        // assignment message.
        if (await _db.EventPaymentMethods.AnyAsync(ep => ep.PaymentMethodId == id))
            return ServiceResult.Fail("Das Zahlungsmittel ist noch einem oder mehreren Anlässen zugeordnet und kann nicht gelöscht werden. " +
                                      "Bitte zuerst bei den Anlässen abwählen oder das Zahlungsmittel auf inaktiv setzen.");
        // nach der Bezahlung darf ein Mittel nicht mehr verschwinden (Umsatz-Auswertung je Zahlungsmittel)
        if (await _db.Orders.AnyAsync(o => o.PaymentMethodId == id))
            return ServiceResult.Fail("Mit dem Zahlungsmittel wurden bereits Bestellungen bezahlt; es kann nicht gelöscht werden, " +
                                      "sonst fehlte es in der Auswertung. Bitte stattdessen auf inaktiv setzen.");

        _db.PaymentMethods.Remove(method);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>IDs der einem Anlass zugeordneten Zahlungsmittel (auch evtl. inaktive).</summary>
    public async Task<List<Guid>> GetEventMethodIdsAsync(Guid eventId) =>
        await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId)
            .Select(ep => ep.PaymentMethodId)
            .ToListAsync();

    /// <summary>Zugeordnete Zahlungsmittel eines Anlasses (inkl. inaktiver, für die Anzeige im Admin).</summary>
    public async Task<List<PaymentMethod>> GetEventMethodsAsync(Guid eventId) =>
        await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId)
            .Select(ep => ep.PaymentMethod)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync();

    public async Task<List<PaymentMethod>> GetSelectableForEventAsync(Guid eventId)
    {
        var assigned = await GetEventMethodIdsAsync(eventId);
        // Adds the event's already assigned methods even when they are inactive, so an existing
        // selection still appears in the list.
        return await _db.PaymentMethods
            .Where(p => p.IsActive || assigned.Contains(p.Id))
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>Für die Auswahl beim Bezahlvorgang: dem Anlass zugeordnete und aktive Zahlungsmittel.</summary>
    public async Task<List<PaymentMethod>> GetCheckoutMethodsAsync(Guid eventId) =>
        await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId && ep.PaymentMethod.IsActive)
            .Select(ep => ep.PaymentMethod)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Name)
            .ToListAsync();

    /// <summary>
    /// Counts all assignments, inactive methods included.
    /// </summary>
    public Task<int> CountEventMethodsAsync(Guid eventId) =>
        _db.EventPaymentMethods.CountAsync(ep => ep.EventId == eventId);

    /// <summary>Setzt die Zahlungsmittel eines Anlasses (ersetzt die bisherige Zuordnung).</summary>
    public async Task SetEventMethodsAsync(Guid eventId, IList<Guid> methodIds)
    {
        // Ids with no matching payment method are dropped, and duplicate ids collapse because each
        // row is returned once.
        var validIds = await _db.PaymentMethods.Where(p => methodIds.Contains(p.Id)).Select(p => p.Id).ToListAsync();
        var current = await _db.EventPaymentMethods.Where(ep => ep.EventId == eventId).ToListAsync();

        // Removes the assignments that are not in the new set.
        foreach (var ep in current.Where(ep => !validIds.Contains(ep.PaymentMethodId)))
            _db.EventPaymentMethods.Remove(ep);

        // Adds only the ids not yet assigned, so rows that already exist stay untouched.
        foreach (var id in validIds.Where(id => current.All(ep => ep.PaymentMethodId != id)))
            _db.EventPaymentMethods.Add(new EventPaymentMethod { EventId = eventId, PaymentMethodId = id });

        // One save commits the removals and additions together.
        await _db.SaveChangesAsync();
    }
}
