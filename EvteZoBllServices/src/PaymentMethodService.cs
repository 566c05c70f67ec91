/*
 * Manages payment-method master records and their per-event assignments through the injected
 * ApplicationDbContext. List queries order by SortOrder, then Name. CreateAsync appends a method
 * at the end of that order, and MoveAsync swaps two neighbours and renumbers the sort values.
 * Assignments are EventPaymentMethods rows: SetEventMethodsAsync syncs them to a requested id set,
 * and the selectable and checkout queries combine assignment with IsActive. DeleteAsync refuses
 * removal while a method is assigned to an event or referenced by an order.
 */
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>CRUD and assignment for the payment method master data.</summary>
public class PaymentMethodService
{
    private readonly ApplicationDbContext _db;

    public PaymentMethodService(ApplicationDbContext db) => _db = db;

    public async Task<List<PaymentMethod>> GetAllAsync()
        => await _db.PaymentMethods.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync();

    public async Task<List<PaymentMethod>> GetActiveAsync()
        => await _db.PaymentMethods.Where(p => p.IsActive).OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync();

    public Task<int> CountAsync() => _db.PaymentMethods.CountAsync();

    public async Task<PaymentMethod?> GetAsync(Guid id)
        => await _db.PaymentMethods.FirstOrDefaultAsync(p => p.Id == id);

    public async Task<PaymentMethod> CreateAsync(string name, bool isActive)
    {
        // The cast to int? makes MaxAsync return null on an empty table instead of throwing, so
        // the first method gets SortOrder 0 + 1 = 1.
        var maxSort = await _db.PaymentMethods.MaxAsync(p => (int?)p.SortOrder) ?? 0;
        var method = new PaymentMethod { Name = name.Trim(), SortOrder = maxSort + 1, IsActive = isActive };
        _db.PaymentMethods.Add(method);
        await _db.SaveChangesAsync();
        return method;
    }

    public async Task UpdateAsync(Guid id, string name, bool isActive)
    {
        var method = await GetAsync(id);
        // An unknown id is ignored silently and nothing is saved.
        if (method == null) return;
        method.Name = name.Trim();
        method.IsActive = isActive;
        await _db.SaveChangesAsync();
    }

    /// <summary>Moves a method one position up (true) or down (false) and renumbers all sort values.</summary>
    public async Task MoveAsync(Guid id, bool up)
    {
        // GetAllAsync returns tracked entities, so the SortOrder changes below are persisted by
        // SaveChangesAsync.
        var all = await GetAllAsync();
        var index = all.FindIndex(p => p.Id == id);
        if (index < 0) return;
        var swap = up ? index - 1 : index + 1;
        // Moving the first entry up or the last entry down leaves the order unchanged.
        if (swap < 0 || swap >= all.Count) return;

        (all[index], all[swap]) = (all[swap], all[index]);
        // Renumbering from 1 also closes gaps left by deletions, e.g. sorts A=1, B=4, C=7 with C
        // moved up become A=1, C=2, B=3.
        for (var i = 0; i < all.Count; i++)
            all[i].SortOrder = i + 1;

        await _db.SaveChangesAsync();
    }

    /// <summary>Deletes a method master record unless it is assigned to an event or used by an order.</summary>
    public async Task<ServiceResult> DeleteAsync(Guid id)
    {
        var method = await GetAsync(id);
        // A missing id counts as success, so deleting twice does not fail.
        if (method == null) return ServiceResult.Success();

        // Event assignments are checked before orders, so a method with both gets the assignment
        // message.
        if (await _db.EventPaymentMethods.AnyAsync(ep => ep.PaymentMethodId == id))
            return ServiceResult.Fail("Das Zahlungsmittel ist noch einem oder mehreren Anlässen zugeordnet und kann nicht gelöscht werden. Bitte zuerst bei den Anlässen abwählen oder das Zahlungsmittel auf inaktiv setzen.");

        if (await _db.Orders.AnyAsync(o => o.PaymentMethodId == id))
            return ServiceResult.Fail("Mit dem Zahlungsmittel wurden bereits Bestellungen bezahlt; es kann nicht gelöscht werden, sonst fehlte es in der Auswertung. Bitte stattdessen auf inaktiv setzen.");

        _db.PaymentMethods.Remove(method);
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    public async Task<List<Guid>> GetEventMethodIdsAsync(Guid eventId)
        => await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId)
            .Select(ep => ep.PaymentMethodId)
            .ToListAsync();

    /// <summary>
    /// Includes inactive methods, unlike GetCheckoutMethodsAsync.
    /// </summary>
    public async Task<List<PaymentMethod>> GetEventMethodsAsync(Guid eventId)
        => await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId)
            .Select(ep => ep.PaymentMethod)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .ToListAsync();

    /// <summary>Active methods plus those already assigned to the event.</summary>
    public async Task<List<PaymentMethod>> GetSelectableForEventAsync(Guid eventId)
    {
        // Assigned ids are loaded first so that an inactive method already on the event still
        // appears alongside the active ones.
        var assigned = await GetEventMethodIdsAsync(eventId);
        return await _db.PaymentMethods
            .Where(p => p.IsActive || assigned.Contains(p.Id))
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>Methods shown in public check-out: only those active AND assigned to the event.</summary>
    public async Task<List<PaymentMethod>> GetCheckoutMethodsAsync(Guid eventId)
        => await _db.EventPaymentMethods.AsNoTracking()
            .Where(ep => ep.EventId == eventId && ep.PaymentMethod.IsActive)
            .Select(ep => ep.PaymentMethod)
            .OrderBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .ToListAsync();

    /// <summary>
    /// Counts every assignment row, including rows for inactive methods.
    /// </summary>
    public Task<int> CountEventMethodsAsync(Guid eventId)
        => _db.EventPaymentMethods.CountAsync(ep => ep.EventId == eventId);

    /// <summary>Replaces the assigned method set of an event.</summary>
    public async Task SetEventMethodsAsync(Guid eventId, IList<Guid> methodIds)
    {
        // Requested ids with no PaymentMethods row are dropped, and duplicates collapse because
        // each matching row is returned once.
        var valid = await _db.PaymentMethods
            .Where(p => methodIds.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync();

        var current = await _db.EventPaymentMethods
            .Where(ep => ep.EventId == eventId)
            .ToListAsync();

        // For example, current {A, B} and requested {B, C} removes A, adds C and leaves B's row
        // untouched; an empty list removes every assignment.
        foreach (var remove in current.Where(ep => !valid.Contains(ep.PaymentMethodId)))
            _db.EventPaymentMethods.Remove(remove);

        foreach (var add in valid.Where(id => current.All(ep => ep.PaymentMethodId != id)))
            _db.EventPaymentMethods.Add(new EventPaymentMethod { EventId = eventId, PaymentMethodId = add });

        // A single SaveChangesAsync call persists the removals and additions together.
        await _db.SaveChangesAsync();
    }
}
