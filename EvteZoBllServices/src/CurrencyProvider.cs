using Microsoft.EntityFrameworkCore;
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;

namespace EvteZo.Bll.Services;

/// <summary>
/// Effektive Währung eines Veranstaltungs-Kontexts: der Veranstaltungs-Override
/// (Event.Currency, NULL = Vereinsstandard) hat Vorrang vor der Vereinswährung aus dem Snapshot.
/// </summary>
public class CurrencyProvider
{
    /// <summary>
    /// The club default is read from the snapshot on every access to ClubCode and Code, never
    /// cached here.
    /// </summary>
    private readonly TenantSnapshotProvider _snapshot;
    private readonly ApplicationDbContext _db;

    // reine Veranstaltungsangabe (NULL = Vereinsstandard)
    private string? _eventCurrency;

    public CurrencyProvider(TenantSnapshotProvider snapshot, ApplicationDbContext db)
    {
        _snapshot = snapshot;
        _db = db;
    }

    /// <summary>Wirksamer ISO-Code: Veranstaltungs-Override, sonst Vereinsstandard.</summary>
    public string Code => _eventCurrency ?? ClubCode;

    /// <summary>Aktuelle Vereinswährung (reine Stammdatenansichten ohne Veranstaltung).</summary>
    public string ClubCode => _snapshot.Current.Currency;

    /// <summary>Aktiviert die Veranstaltungswährung anhand des Event-Entities.</summary>
    public void UseEvent(Event ev) => UseEvent(ev.Currency);

    /// <summary>Aktiviert die Veranstaltungswährung aus roher Angabe; NULL/leer = Vereinsstandard.</summary>
    public void UseEvent(string? eventCurrency) =>
        _eventCurrency = string.IsNullOrWhiteSpace(eventCurrency) ? null : eventCurrency.Trim();

    /// <summary>Aktiviert die Veranstaltungswährung schlank per Event-Id (Betriebsansichten ohne Event-Referenz).</summary>
    public async Task UseEventAsync(Guid eventId)
    {
        // Only the Currency column is queried. An unknown eventId yields null, so the club
        // currency applies.
        var currency = await _db.Events.AsNoTracking()
            .Where(e => e.Id == eventId)
            .Select(e => e.Currency)
            .FirstOrDefaultAsync();
        // Whitespace-only values are treated as no override, and other values are trimmed. The
        // override stays on this instance until UseEvent is called again.
        UseEvent(currency);
    }

    /// <summary>Anzeigeformat eines Geldbetrags.</summary>
    public string Format(decimal value) => MoneyFormat.Display(value);

    /// <summary>Kulturneutrales Format eines Geldbetrags.</summary>
    public string FormatInvariant(decimal value) => MoneyFormat.Invariant(value);
}
