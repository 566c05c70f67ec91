namespace EvteZo.Bll.Services;

/// <summary>
/// Öffentliche (nicht vertrauliche) Logo-Sichtbarkeit für einen Mandanten.
/// </summary>
/// <param name="TenantId">Mandant.</param>
/// <param name="HasLogo">Ist ein Logo hinterlegt?</param>
/// <param name="LogoVersion">Versionskennung zur Cache-Invalidierung in der Logo-URL.</param>
/// <param name="ShowLogoOnVisitor">Logo auf der anonymen Besucheransicht anzeigen?</param>
/// <param name="ShowLogoOnMenu">Logo im eingeloggten Bereich in der Menüleiste anzeigen?</param>
public record TenantBranding(
    Guid? TenantId,
    bool HasLogo,
    Guid LogoVersion,
    bool ShowLogoOnVisitor,
    bool ShowLogoOnMenu)
{
    /// <summary>URL des Logo-Endpunkts (mit Versions-Query) oder <c>null</c>, wenn kein Logo vorhanden ist.</summary>
    public string? LogoUrl => HasLogo && TenantId != null
        ? $"/logo/{TenantId:N}?v={LogoVersion:N}"
        : null;
}

/// <summary>
/// Bereitstellung der <see cref="TenantBranding"/> des aktuellen Mandanten aus dem
/// <see cref="TenantSnapshotProvider"/>.
/// </summary>
public class TenantBrandingProvider
{
    private readonly TenantSnapshotProvider _snapshot;

    public TenantBrandingProvider(TenantSnapshotProvider snapshot)
    {
        _snapshot = snapshot;
    }

    /// <summary>Aktuelle Branding-Sichtbarkeit.</summary>
    public TenantBranding Current
    {
        // Builds a new record on each access from the snapshot, so values follow whatever the
        // snapshot provider currently holds.
        get
        {
            var s = _snapshot.Current;
            return new TenantBranding(s.TenantId, s.HasLogo, s.LogoVersion, s.ShowLogoOnVisitor, s.ShowLogoOnMenu);
        }
    }
}
