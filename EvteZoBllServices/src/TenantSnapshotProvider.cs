using EvteZo.Dal;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// The settings of the current club that pages read on every request (currency, logo, SMTP
/// choice). Without a club the defaults apply.
/// </summary>
public record TenantSnapshot(
    Guid? TenantId,
    string Currency,
    bool HasLogo,
    Guid LogoVersion,
    bool ShowLogoOnVisitor,
    bool ShowLogoOnMenu,
    bool UseSystemSmtp,
    bool OwnSmtpConfigured);

/// <summary>
/// Reads the snapshot of the current tenant lazily on first use: the guest pages set the tenant
/// only during the request, so the value is loaded again whenever the tenant has changed.
/// </summary>
public class TenantSnapshotProvider
{
    private readonly ApplicationDbContext _db;
    private readonly ITenantProvider _tenantProvider;
    private TenantSnapshot? _current;

    public TenantSnapshotProvider(ApplicationDbContext db, ITenantProvider tenantProvider)
    {
        _db = db;
        _tenantProvider = tenantProvider;
    }

    public TenantSnapshot Current
    {
        get
        {
            var tenantId = _tenantProvider.TenantId;
            if (_current is null || _current.TenantId != tenantId)
                _current = Load(tenantId);
            return _current;
        }
    }

    private TenantSnapshot Load(Guid? tenantId)
    {
        var tenant = tenantId is null ? null : _db.Tenants.AsNoTracking().FirstOrDefault(t => t.Id == tenantId);
        return tenant is null
            ? new TenantSnapshot(tenantId, EventService.DefaultCurrency, false, Guid.Empty, false, false, true, false)
            : new TenantSnapshot(tenant.Id,
                string.IsNullOrWhiteSpace(tenant.Currency) ? EventService.DefaultCurrency : tenant.Currency,
                tenant.HasLogo, tenant.LogoVersion, tenant.ShowLogoOnVisitor, tenant.ShowLogoOnMenu,
                tenant.UseSystemSmtp, tenant.IsSmtpConfigured);
    }
}
