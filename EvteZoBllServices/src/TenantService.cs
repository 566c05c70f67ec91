/*
 * Manages clubs (tenants) and their first admin accounts, settings, SMTP data and logo, using
 * ApplicationDbContext for rows and Identity's UserManager for accounts. Both creation paths save
 * the tenant first, then create the user with that TenantId, and remove the tenant again if
 * Identity rejects the user. Slugs are trimmed and lower-cased before every uniqueness check, and
 * the unique Slug index in the context backs that check. Most other writers load the tracked
 * tenant, change fields and save once. An unknown Id either does nothing or returns a failed
 * ServiceResult.
 */
using EvteZo.Bll.Security;
using EvteZo.Common;
using EvteZo.Common.Dtos;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Verwaltung der Vereine (Mandanten).
/// </summary>
public class TenantService
{
    private readonly ApplicationDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Turns a plain SMTP password into cipher text plus salt before it is stored; only
    /// UpdateSmtpAsync uses it.
    /// </summary>
    private readonly ISmtpSecretProtector _smtpSecretProtector;

    public TenantService(
        ApplicationDbContext db,
        UserManager<ApplicationUser> userManager,
        ISmtpSecretProtector smtpSecretProtector)
    {
        _db = db;
        _userManager = userManager;
        _smtpSecretProtector = smtpSecretProtector;
    }

    /// <summary>Alle Vereine mit Zählern — sortiert nach Name.</summary>
    /// <remarks>
    /// Filter werden mit <see cref="EntityFrameworkQueryableExtensions.IgnoreQueryFilters{TEntity}(IQueryable{TEntity})"/>
    /// deaktiviert, damit alle Vereine geliefert werden.
    /// </remarks>
    public async Task<List<TenantListItem>> GetAllAsync()
    {
        // IgnoreQueryFilters lifts the per-tenant filter on Events, so the count and the newest
        // EventDate cover every club and not just the current one. The DateOnly? cast lets Max
        // give null for a club without events instead of failing. The user subquery reads Users
        // directly and takes the latest LastLoginAt of that club's users.
        return await _db.Tenants
            .AsNoTracking()
            .IgnoreQueryFilters()
            .OrderBy(t => t.Name)
            .Select(t => new TenantListItem(
                t.Id,
                t.Name,
                t.Slug,
                t.InfoEmail,
                t.IsActive,
                t.Events.Count(),
                t.Events.Max(e => (DateOnly?)e.EventDate),
                _db.Users.Where(u => u.TenantId == t.Id).Max(u => u.LastLoginAt)))
            .ToListAsync();
    }

    /// <summary>Holt einen Verein anhand seiner ID.</summary>
    public async Task<Tenant?> GetByIdAsync(Guid id)
        => await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);

    /// <summary>
    /// Listet die Info-E-Mails aller aktiven Vereine auf.
    /// </summary>
    public async Task<List<string>> GetAllInfoEmailsAsync()
    {
        // Counts only active clubs with a non-empty info address. Distinct merges clubs that share
        // one address, and the ordering is applied to the de-duplicated set.
        return await _db.Tenants
            .AsNoTracking()
            .Where(t => t.IsActive && t.InfoEmail !=string.Empty)
            .Select(t => t.InfoEmail)
            .Distinct()
            .OrderBy(e => e)
            .ToListAsync();
    }

    /// <summary>
    /// Legt einen neuen Verein samt erstem Benutzer an.
    /// Der Benutzer wird mit dem übergebenen Passwort erstellt.
    /// </summary>
    public async Task<ServiceResult<Tenant>> CreateTenantWithAdminAsync(
        string name, string slug, string infoEmail,
        string adminEmail, string adminPassword, string adminDisplayName)
    {
        // Normalising first makes " FC-Nord" and "fc-nord" the same slug, so the check below and
        // the unique index agree.
        slug = slug.Trim().ToLowerInvariant();

        // Tenants carry no query filter, so this sees every club. A concurrent insert of the same
        // slug is still rejected by the unique index at SaveChangesAsync.
        if (await _db.Tenants.AnyAsync(t => t.Slug == slug))
        {
            return ServiceResult<Tenant>.Fail(
                $"Das Kürzel '{slug}' ist bereits vergeben.");
        }

        // Checked before the tenant is written, so a taken e-mail leaves no club without an admin
        // behind.
        if (await _userManager.FindByEmailAsync(adminEmail)!=null)
        {
            return ServiceResult<Tenant>.Fail(
                $"Es existiert bereits ein Benutzer mit der E-Mail '{adminEmail}'.");
        }

        var tenant = new Tenant
        {
            Name = name.Trim(),
            Slug = slug,
            InfoEmail = infoEmail.Trim(),
            IsActive = true,
        };

        _db.Tenants.Add(tenant);
        // Saved now so the tenant row exists before the user that points to it through TenantId is
        // inserted.
        await _db.SaveChangesAsync();

        // Marked as confirmed so this admin can sign in at once, even though RequireConfirmedEmail
        // is set in Program.
        var admin = new ApplicationUser
        {
            UserName = adminEmail,
            Email = adminEmail,
            EmailConfirmed = true,
            DisplayName = adminDisplayName,
            TenantId = tenant.Id,
        };

        var result = await _userManager.CreateAsync(admin, adminPassword);
        if (!result.Succeeded)
        {
            // Verein wieder entfernen, falls der Benutzer nicht angelegt werden konnte
            _db.Tenants.Remove(tenant);
            await _db.SaveChangesAsync();
            // The failure carries every Identity error description, for example one for each
            // broken password rule.
            return ServiceResult<Tenant>.Fail(result.Errors.Select(e => e.Description).ToArray());
        }

        // The role can only be added after CreateAsync, because Identity needs the stored user.
        await _userManager.AddToRoleAsync(admin, "TenantAdmin");
        return ServiceResult<Tenant>.Success(tenant);
    }

    /// <summary>
    /// Legt einen neuen Verein samt erstem Benutzer an — wird über die öffentliche Seite genutzt.
    /// Der Verein ist zunächst inaktiv (IsActive = false) und muss vom SuperAdmin freigeschaltet werden.
    /// Der Slug wird automatisch von <paramref name="name"/> abgeleitet.
    /// </summary>
    public async Task<ServiceResult<ApplicationUser>> SelfRegisterAsync(
        string name, string infoEmail, string password)
    {
        // The info e-mail is also the user name and the e-mail, so it is trimmed once here and
        // used for all three.
        infoEmail = infoEmail.Trim();

        if (await _userManager.FindByEmailAsync(infoEmail) != null)
        {
            return ServiceResult<ApplicationUser>.Fail(
                $"Es existiert bereits ein Konto mit der E-Mail '{infoEmail}'.");
        }


        // The club starts inactive and on the system SMTP. Its slug comes from the name: "TSV
        // Nord" becomes "tsv-nord", or "tsv-nord-2" if that slug is taken.
        var tenant = new Tenant
        {
            Name = name.Trim(),
            Slug = await GenerateUniqueSlugAsync(name),
            InfoEmail = infoEmail,
            IsActive = false,
            // Self-Service-Verein nutzt zunächst den System-SMTP.
            UseSystemSmtp = true,
        };

        _db.Tenants.Add(tenant);
        await _db.SaveChangesAsync();

        // Left unconfirmed, so with RequireConfirmedEmail in Program this account cannot sign in
        // until its address is confirmed.
        var admin = new ApplicationUser
        {
            UserName = infoEmail,
            Email = infoEmail,
            EmailConfirmed = false,
            DisplayName = name.Trim(),
            TenantId = tenant.Id,
        };

        var result = await _userManager.CreateAsync(admin, password);
        if (!result.Succeeded)
        {
            // Same rollback as in CreateTenantWithAdminAsync: the user was never stored, so only
            // the tenant row has to go.
            _db.Tenants.Remove(tenant);
            await _db.SaveChangesAsync();
            return ServiceResult<ApplicationUser>.Fail(result.Errors.Select(e => e.Description).ToArray());
        }

        await _userManager.AddToRoleAsync(admin, "TenantAdmin");
        return ServiceResult<ApplicationUser>.Success(admin);
    }

    /// <summary>
    /// Leitet einen URL-tauglichen Slug aus dem Vereinsnamen ab und stellt sicher,
    /// dass er eindeutig ist (fällt auf "slug-2", "slug-3" etc. zurück).
    /// </summary>
    private async Task<string> GenerateUniqueSlugAsync(string name)
    {
        // Every character that is not a letter or digit becomes '-'. Example: "FC Blau-Weiß 09!"
        // becomes "fc-blau-weiß-09-", and ß stays because it is a letter.
        var baseSlug = new string(name.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray());
        // Needs a loop because Replace is not overlapping: "----" only becomes "--" after one
        // pass.
        while (baseSlug.Contains("--"))
        {
            baseSlug = baseSlug.Replace("--", "-");
        }
        baseSlug = baseSlug.Trim('-');
        // A name of symbols only, such as "!!!", ends up empty after the trim and falls back to
        // "verein".
        if (baseSlug.Length == 0)
        {
            baseSlug = "verein";
        }
        // The cut happens before the suffix, so a taken slug can reach 90 characters plus "-n".
        if (baseSlug.Length > 90)
        {
            baseSlug = baseSlug[..90];
        }

        var slug = baseSlug;
        var suffix = 1;
        // One query for each candidate. The suffix is pre-incremented, so the first alternative is
        // "-2", then "-3". Between this check and the insert, only the unique index protects
        // against a race.
        while (await _db.Tenants.AnyAsync(t => t.Slug == slug))
        {
            slug = $"{baseSlug}-{++suffix}";
        }
        return slug;
    }

    /// <summary>
    /// Löscht einen Verein endgültig samt allen zugehörigen Daten (Events, Bestellungen, Benutzer, ...).
    /// Pro Tabelle ein eigener ExecuteDeleteAsync innerhalb einer gemeinsamen Transaktion.
    /// </summary>
    public async Task DeleteTenantCompletelyAsync(Guid tenantId)
    {
        // All deletes commit together. If one throws, the transaction is disposed without a commit
        // and nothing is removed.
        await using var tx = await _db.Database.BeginTransactionAsync();

        // Children are deleted before their parents: items before orders, event links, stations
        // and tables before events, images before articles, users before the tenant. This keeps
        // every foreign key valid along the way. ExecuteDeleteAsync runs directly as SQL, so it
        // bypasses entities already tracked by the context.
        await _db.OrderItems.ExecuteDeleteAsync();
        await _db.Orders.ExecuteDeleteAsync();
        await _db.EventArticles.ExecuteDeleteAsync();
        await _db.StationCategories.ExecuteDeleteAsync();
        await _db.Stations.ExecuteDeleteAsync();
        await _db.Tables.ExecuteDeleteAsync();
        await _db.EventPaymentMethods.ExecuteDeleteAsync();
        await _db.Events.ExecuteDeleteAsync();
        await _db.PaymentMethods.ExecuteDeleteAsync();
        await _db.ArticleImages.ExecuteDeleteAsync();
        await _db.Articles.ExecuteDeleteAsync();
        await _db.Categories.ExecuteDeleteAsync();
        // MailLogs, Users and Tenants have no tenant query filter, so tenantId restricts them
        // explicitly.
        await _db.MailLogs.Where(m => m.TenantId == tenantId).ExecuteDeleteAsync();
        await _db.Users.Where(u => u.TenantId == tenantId).ExecuteDeleteAsync();
        await _db.Tenants.Where(t => t.Id == tenantId).ExecuteDeleteAsync();

        await tx.CommitAsync();
    }

    /// <summary>
    /// Entfernt einen Verein, falls er vorhanden ist.
    /// </summary>
    public async Task RemoveEmptyTenantAsync(Guid tenantId)
    {
        // Removes only the tenant row through the change tracker. An unknown Id is silently
        // ignored.
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant != null)
        {
            _db.Tenants.Remove(tenant);
            await _db.SaveChangesAsync();
        }
    }

    public async Task SetActiveAsync(Guid tenantId, bool isActive)
    {
        // An unknown Id is ignored without an error. The flag is saved exactly as given.
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant != null)
        {
            tenant.IsActive = isActive;
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>SuperAdmin pflegt Name/Slug/Info-Mail eines Vereins (Slug eindeutig).</summary>
    public async Task<ServiceResult> UpdateTenantAsync(Guid id, string name, string slug, string infoEmail)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant == null)
        {
            return ServiceResult.Fail("Verein nicht gefunden.");
        }
        slug = slug.Trim().ToLowerInvariant();
        // The club's own Id is excluded, so saving an unchanged slug passes.
        if (await _db.Tenants.AnyAsync(t => t.Slug == slug && t.Id != id))
        {
            return ServiceResult.Fail($"Das Kürzel '{slug}' ist bereits vergeben.");
        }

        tenant.Name = name.Trim();
        tenant.Slug = slug;
        tenant.InfoEmail = infoEmail.Trim();
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Aktualisiert die Vereinseinstellungen.</summary>
    public async Task<ServiceResult> UpdateSettingsAsync(
        Guid id, string name, string infoEmail, string currency,
        bool showLogoOnVisitor, bool showLogoOnMenu, bool showLogoOnReceipt)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant == null)
        {
            return ServiceResult.Fail("Verein nicht gefunden.");
        }

        tenant.Name = name.Trim();
        tenant.InfoEmail = infoEmail.Trim();
        // Stored in upper case, so " eur" is saved as "EUR".
        tenant.Currency = currency.Trim().ToUpperInvariant();
        tenant.ShowLogoOnVisitor = showLogoOnVisitor;
        tenant.ShowLogoOnMenu = showLogoOnMenu;
        tenant.ShowLogoOnReceipt = showLogoOnReceipt;

        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Aktualisiert die SMTP-Einstellungen des Vereins.</summary>
    public async Task<ServiceResult> UpdateSmtpAsync(
        Guid id, bool useSystemSmtp, string? host, int port,
        string? user, string? password, string? fromEmail,
        string? fromName, bool useSsl)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
        if (tenant == null)
        {
            return ServiceResult.Fail("Verein nicht gefunden.");
        }

        tenant.UseSystemSmtp = useSystemSmtp;
        // Blank fields are stored as null. A port of zero or below falls back to 587, so 0 becomes
        // 587 and 465 stays 465.
        tenant.SmtpHost = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        tenant.SmtpPort = port > 0 ? port : 587;
        tenant.SmtpUser = string.IsNullOrWhiteSpace(user) ? null : user.Trim();

        // Ein leeres Passwortfeld bedeutet "unverändert lassen", damit es nicht bei jedem Speichern gelöscht wird.
        if (!string.IsNullOrWhiteSpace(password))
        {
            // Cipher and salt are always written together, so the stored pair stays consistent.
            var (cipher, salt) = _smtpSecretProtector.Protect(password);
            tenant.SmtpPassword = cipher;
            tenant.SmtpPasswordSalt = salt;
        }

        tenant.SmtpFromEmail = string.IsNullOrWhiteSpace(fromEmail) ? null : fromEmail.Trim();
        tenant.SmtpFromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim();
        tenant.SmtpUseSsl = useSsl;

        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    /// <summary>Liefert das gespeicherte Vereinslogo (falls vorhanden).</summary>
    public async Task<TenantLogo?> GetLogoAsync(Guid tenantId)
        => await _db.TenantLogos.AsNoTracking().FirstOrDefaultAsync(l => l.TenantId == tenantId);

    /// <summary>Setzt das Vereinslogo.</summary>
    public async Task SetLogoAsync(Guid tenantId, byte[] data, string contentType)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant == null)
        {
            return;
        }

        // Keeps at most one logo row per tenant: it adds one the first time and overwrites it
        // afterwards.
        var logo = await _db.TenantLogos.FirstOrDefaultAsync(l => l.TenantId == tenantId);
        if (logo == null)
        {
            _db.TenantLogos.Add(new TenantLogo
            {
                TenantId = tenantId,
                Data = data,
                ContentType = contentType,
            });
        }
        else
        {
            logo.Data = data;
            logo.ContentType = contentType;
        }

        tenant.HasLogo = true;
        // A new LogoVersion on every upload, while removal resets it to Guid.Empty. This is the
        // same convention as Article.ImageVersion.
        tenant.LogoVersion = Guid.NewGuid();
        await _db.SaveChangesAsync();
    }

    /// <summary>Entfernt das Vereinslogo.</summary>
    public async Task RemoveLogoAsync(Guid tenantId)
    {
        var tenant = await _db.Tenants.FirstOrDefaultAsync(t => t.Id == tenantId);
        if (tenant == null)
        {
            return;
        }

        var logo = await _db.TenantLogos.FirstOrDefaultAsync(l => l.TenantId == tenantId);
        if (logo != null)
        {
            _db.TenantLogos.Remove(logo);
        }

        // The flags are reset even when no logo row was found, which brings an inconsistent
        // HasLogo back in line.
        tenant.HasLogo = false;
        tenant.LogoVersion = Guid.Empty;
        await _db.SaveChangesAsync();
    }
}
