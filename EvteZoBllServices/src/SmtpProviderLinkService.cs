/*
 * Manages web links to SMTP providers, stored through the EF Core context. The list is read
 * untracked and sorted by label. Create and update first pass label and URL through Validate, then
 * trim both values before saving. Delete ignores unknown ids.
 */
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;

using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Verwaltung der Weblinks zu bekannten SMTP-Dienstleistern (zentrale Admin-Ebene).
/// </summary>
public class SmtpProviderLinkService
{
    private readonly ApplicationDbContext _db;

    public SmtpProviderLinkService(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Entities returned here are not tracked, so changing them is not saved by a later
    /// SaveChangesAsync.
    /// </summary>
    public async Task<List<SmtpProviderLink>> GetAllAsync() =>
        await _db.SmtpProviderLinks
            .AsNoTracking()
            .OrderBy(l => l.Label)
            .ToListAsync();

    public async Task<SmtpProviderLink?> GetByIdAsync(Guid id) =>
        await _db.SmtpProviderLinks.FirstOrDefaultAsync(l => l.Id == id);

    public async Task<ServiceResult> CreateAsync(string label, string url)
    {
        var validation = Validate(label, url);
        if (!validation.Succeeded) return validation;

        _db.SmtpProviderLinks.Add(new SmtpProviderLink { Label = label.Trim(), Url = url.Trim() });
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    public async Task<ServiceResult> UpdateAsync(Guid id, string label, string url)
    {
        var validation = Validate(label, url);
        if (!validation.Succeeded) return validation;

        // Validation runs before the lookup, so invalid input for an unknown id reports the
        // validation message rather than "not found".
        var entity = await _db.SmtpProviderLinks.FirstOrDefaultAsync(l => l.Id == id);
        if (entity == null) return ServiceResult.Fail("Eintrag nicht gefunden.");

        entity.Label = label.Trim();
        entity.Url = url.Trim();
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }

    public async Task DeleteAsync(Guid id)
    {
        var entity = await _db.SmtpProviderLinks.FirstOrDefaultAsync(l => l.Id == id);
        // An unknown id returns quietly with no result, unlike UpdateAsync.
        if (entity == null) return;

        _db.SmtpProviderLinks.Remove(entity);
        await _db.SaveChangesAsync();
    }

    private static ServiceResult Validate(string label, string url)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return ServiceResult.Fail("Bitte eine Bezeichnung angeben.");
        }

        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return ServiceResult.Fail("Bitte eine gültige URL (http/https) angeben.");
        }

        return ServiceResult.Success();
    }
}
