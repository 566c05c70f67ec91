using System.Globalization;
using EvteZo.Dal;

namespace EvteZo.Bll.Services;

/// <summary>
/// Bietet die für den aktuellen Mandanten konfigurierte Währung an.
/// </summary>
public class CurrencyProvider
{
    private readonly TenantSnapshotProvider _snapshot;
    /// <summary>
    /// Reads the currency from the current tenant snapshot on each access, not once at
    /// construction.
    /// </summary>
    public CurrencyProvider(TenantSnapshotProvider snapshot) => _snapshot = snapshot;

    /// <summary>Das ISO-Kürzel der Landeswährung (z. B. EUR).</summary>
    public string Code => _snapshot.Current.Currency;

    /// <summary>Formatiert einen Betrag als Dezimalzahl, ohne Währungssymbol.</summary>
    public string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
