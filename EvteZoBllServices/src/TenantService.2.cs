using EvteZo.Bll.Security;
using EvteZo.Common;
using EvteZo.Common.Dtos;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>Verwaltung der Mandanten (Vereine) und des automatisch angelegten TenantAdmin.</summary>
public class TenantService
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ISmtpSecretProtector _smtpSecretProtector;

    public TenantService(ApplicationDbContext db, UserManager<ApplicationUser> userManager, ISmtpSecretProtector smtpSecretProtector)
    {
        _db = db;
        _userManager = userManager;
        _smtpSecretProtector = smtpSecretProtector;
    }

    public async Task<List<TenantListItem>> GetAllAsync() =>
        await _db.Tenants.AsNoTracking().OrderBy(t => t.Name)
            .Select(t => new TenantListItem(t.Id, t.Name, t.Slug, t.InfoEmail, t.IsActive))
            .ToListAsync();

    public async Task<Tenant?> GetByIdAsync(Guid id) =>
        await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);

    public async Task<List<string>> GetAllInfoEmailsAsync() =>
        await _db.Tenants.AsNoTracking()
            .Where(t => t.IsActive && t.InfoEmail != string.Empty)
            .Select(t => t.InfoEmail)
            .Distinct()
            .OrderBy(e => e)
            .ToListAsync();

    /// <summary>
    /// Legt einen neuen Mandanten samt erstem TenantAdmin an. Das Kürzel (Slug) muss innerhalb der Anwendung
    /// eindeutig sein. Scheitert das Anlegen des Benutzers, wird der bereits gespeicherte Tenant wieder entfernt.
    /// </summary>
    public async Task<ServiceResult<Tenant>> CreateTenantWithAdminAsync(
        string name, string slug, string infoEmail, string adminEmail, string adminPassword, string adminDisplayName)
    {
        slug = slug.Trim().ToLowerInvariant();
        if (await _db.Tenants.AnyAsync(t => t.Slug == slug))
            return ServiceResult<Tenant>.Fail($"Das Kürzel '{slug}' ist bereits vergeben.");

        if (await _userManager.FindByEmailAsync(adminEmail) is not null)
            return ServiceResult<Tenant>.Fail($"Es existiert bereits ein Benutzer mit der E-Mail '{adminEmail}'.");

        var tenant = new Tenant { Name = name.Trim(), Slug = slug, InfoEmail = infoEmail.Trim(), IsActive = true };
        _db.Tenants.Add(tenant);
        // Speichern, damit der Tenant gespeichert ist, bevor der Admin angelegt wird.
        await _db.SaveChangesAsync();

        var admin = new ApplicationUser
        {
            UserName = adminEmail,
            Email = adminEmail,
            EmailConfirmed = true,
            DisplayName = adminDisplayName,
            TenantId = tenant.Id
        };

        var result = await _userManager.CreateAsync(admin, adminPassword);
        if (!result.Succeeded)
        {
            // Tenant wieder entfernen, damit kein verwaister Verein zurückbleibt.
            _db.Tenants.Remove(tenant);
            await _db.SaveChangesAsync();
            return ServiceResult<Tenant>.Fail(result.Errors.Select(e => e.Description).ToArray());
        }

        await _userManager.AddToRoleAsync(admin, "TenantAdmin");
        return ServiceResult<Tenant>.Success(tenant);
    }

    /// <summary>
    /// Selbstregistrierung: Ein neuer Verein meldet sich öffentlich an. Der Tenant wird zunächst als inaktiv (IsActive = false) angelegt
    /// und muss erst freigeschaltet werden. Das Kürzel (Slug) wird automatisch und eindeutig aus dem Vereinsnamen abgeleitet.
    /// </summary>
    public async Task<ServiceResult<ApplicationUser>> SelfRegisterAsync(string name, string infoEmail, string password)
    {
        infoEmail = infoEmail.Trim();

        if (await _userManager.FindByEmailAsync(infoEmail) is not null)
            return ServiceResult<ApplicationUser>.Fail($"Es existiert bereits ein Konto mit der E-Mail '{infoEmail}'.");

        var tenant = new Tenant
        {
            Name = name.Trim(),
            Slug = await GenerateUniqueSlugAsync(name),
            InfoEmail = infoEmail,
            IsActive = false,
            // Vorbelegung: System-SMTP nutzen, bis der Verein einen eigenen SMTP-Server einträgt.
            UseSystemSmtp = true
        };
        _db.Tenants.Add(tenant);
        await _db.SaveChangesAsync();

        var admin = new ApplicationUser
        {
            UserName = infoEmail,
            Email = infoEmail,
            EmailConfirmed = false,
            DisplayName = name.Trim(),
            TenantId = tenant.Id
        };

        var result = await _userManager.CreateAsync(admin, password);
        if (!result.Succeeded)
        {
            _db.Tenants.Remove(tenant);
            await _db.SaveChangesAsync();
            return ServiceResult<ApplicationUser>.Fail(result.Errors.Select(e => e.Description).ToArray());
        }

        await _userManager.AddToRoleAsync(admin, "TenantAdmin");
        return ServiceResult<ApplicationUser>.Success(admin);
    }

    /// <summary>Leitet aus dem Namen einen URL-tauglichen Slug ab (z. B. "Mein Verein Musterstadt" → "mein-verein-musterstadt").</summary>
    private async Task<string> GenerateUniqueSlugAsync(string name)
    {
        // Kleinbuchstaben, dann alle Nicht-Buchstaben/Nicht-Ziffern durch Bindestrich ersetzen.
        var chars = name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray();
        var baseSlug = new string(chars);

        // Mehrfache Bindestriche verdichten und anführende/abschließende Bindestriche entfernen.
        while (baseSlug.Contains("--"))
            baseSlug = baseSlug.Replace("--", "-");
        baseSlug = baseSlug.Trim('-');

        if (baseSlug.Length == 0) baseSlug = "verein";
        if (baseSlug.Length > 90) baseSlug = baseSlug[..90];

        var slug = baseSlug;
        var suffix = 1;
        while (await _db.Tenants.AnyAsync(t => t.Slug == slug))
            slug = $"{baseSlug}-{++suffix}";

        return slug;
    }

    /// <summary>
    /// Löscht einen Mandanten und alle seine Daten vollständig. Die Daten werden per ExecuteDeleteAsync von unten
    /// nach oben entfernt, erst danach wird der Tenant selbst gelöscht. Eine DB-Transaktion sorgt dafür, dass das
    /// Löschen ganz oder gar nicht geschieht.
    /// </summary>
    public async Task DeleteTenantCompletelyAsync(Guid tenantId)
    {
        await using var tx = await _db.Database.BeginTransactionAsync();

        // 1) Abhängige Daten von unten nach oben löschen.
        await _db.OrderItems.ExecuteDeleteAsync();
        await _db.Orders.ExecuteDeleteAsync();
        await _db.EventArticles.ExecuteDeleteAsync();        // Verknüpfungstabelle Artikel↔Event vor Articles löschen.
        await _db.StationCategories.ExecuteDeleteAsync();
        await _db.Stations.ExecuteDeleteAsync();
        await _db.Tables.ExecuteDeleteAsync();
        await _db.EventPaymentMethods.ExecuteDeleteAsync();
        await _db.Events.ExecuteDeleteAsync();
        await _db.PaymentMethods.ExecuteDeleteAsync();
        await _db.ArticleImages.ExecuteDeleteAsync();        // vor Articles löschen.
        await _db.Articles.ExecuteDeleteAsync();
        await _db.Categories.ExecuteDeleteAsync();
        await _db.MailLogs.Where(m => m.TenantId == tenantId).ExecuteDeleteAsync();
        await _db.Users.Where(u => u.TenantId == tenantId).ExecuteDeleteAsync();

        // 2) Mandant selbst.
        await _db.Tenants.Where(t => t.Id == tenantId).ExecuteDeleteAsync();

        await tx.CommitAsync();
    }

    /// <summary>Löscht einen Mandanten, sofern er vorhanden ist.</summary>
    public async Task RemoveEmptyTenantAsync(Guid tenantId)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant is null) return;
        _db.Tenants.Remove(tenant);
        await _db.SaveChangesAsync();
    }

    public async Task SetActiveAsync(Guid tenantId, bool isActive)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant is not null)
        {
            tenant.IsActive = isActive;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>Aktualisiert die Grunddaten (Name, Kontakt-E-Mail, Währung, Logo-Anzeige-Optionen) eines Mandanten. Der URL-Slug bleibt unverändert.</summary>
    public async Task<ServiceResult> UpdateSettingsAsync(Guid id, string name, string infoEmail, string currency,
        bool showLogoOnVisitor, bool showLogoOnMenu)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant is null) return ServiceResult.Fail("Verein nicht gefunden.");
        tenant.Name = name.Trim();
        tenant.InfoEmail = infoEmail.Trim();
        tenant.Currency = currency.Trim().ToUpperInvariant();
        tenant.ShowLogoOnVisitor = showLogoOnVisitor;
        tenant.ShowLogoOnMenu = showLogoOnMenu;
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Aktualisiert die SMTP-Einstellungen des Vereins.</summary>
    public async Task<ServiceResult> UpdateSmtpAsync(Guid id, bool useSystemSmtp, string? host, int port, string? user, string? password, string? fromEmail, string? fromName, bool useSsl)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant is null) return ServiceResult.Fail("Verein nicht gefunden.");

        tenant.UseSystemSmtp = useSystemSmtp;
        tenant.SmtpHost = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        tenant.SmtpPort = port > 0 ? port : 587;
        tenant.SmtpUser = string.IsNullOrWhiteSpace(user) ? null : user.Trim();
        // Passwort nur dann neu setzen, wenn eines angegeben wurde; sonst bleibt das bestehende erhalten.
        if (!string.IsNullOrWhiteSpace(password))
        {
            var (encrypted, salt) = _smtpSecretProtector.Protect(password);
            tenant.SmtpPassword = encrypted;
            tenant.SmtpPasswordSalt = salt;
        }
        tenant.SmtpFromEmail = string.IsNullOrWhiteSpace(fromEmail) ? null : fromEmail.Trim();
        tenant.SmtpFromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim();
        tenant.SmtpUseSsl = useSsl;

        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Liefert das Logo des Vereins (ohne Tracking, für die Anzeige).</summary>
    public async Task<TenantLogo?> GetLogoAsync(Guid tenantId) =>
        await _db.TenantLogos.AsNoTracking().FirstOrDefaultAsync(l => l.TenantId == tenantId);

    /// <summary>Legt das Vereins-Logo an oder ersetzt ein bereits vorhandenes.</summary>
    public async Task SetLogoAsync(Guid tenantId, byte[] data, string contentType)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant is null) return;

        var logo = await _db.TenantLogos.FirstOrDefaultAsync(l => l.TenantId == tenantId);
        if (logo is null)
            _db.TenantLogos.Add(new TenantLogo { TenantId = tenantId, Data = data, ContentType = contentType });
        else
        {
            logo.Data = data;
            logo.ContentType = contentType;
        }
        tenant.HasLogo = true;
        // Neue Version, damit das Logo nach dem Upload neu geladen und nicht aus dem Cache gezogen wird.
        tenant.LogoVersion = Guid.NewGuid();
        await _db.SaveChangesAsync();
    }

    /// <summary>Entfernt das Vereins-Logo.</summary>
    public async Task RemoveLogoAsync(Guid tenantId)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant is null) return;

        var logo = await _db.TenantLogos.FirstOrDefaultAsync(l => l.TenantId == tenantId);
        if (logo is not null) _db.TenantLogos.Remove(logo);

        tenant.HasLogo = false;
        tenant.LogoVersion = Guid.Empty;
        await _db.SaveChangesAsync();
    }

    /// <summary>Aktualisiert Name, Kürzel und Kontakt-E-Mail eines Vereins (schlägt bei doppeltem Kürzel fehl).</summary>
    public async Task<ServiceResult> UpdateTenantAsync(Guid id, string name, string slug, string infoEmail)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant is null) return ServiceResult.Fail("Verein nicht gefunden.");

        slug = slug.Trim().ToLowerInvariant();
        if (await _db.Tenants.AnyAsync(t => t.Slug == slug && t.Id != id))
            return ServiceResult.Fail($"Das Kürzel '{slug}' ist bereits vergeben.");

        tenant.Name = name.Trim();
        tenant.Slug = slug;
        tenant.InfoEmail = infoEmail.Trim();
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
