using EvteZo.Bll.Security;
using EvteZo.Common;
using EvteZo.Dal;
using EvteZo.Dal.Entities;

using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Verwaltung der zentralen (mandantenübergreifenden) SMTP-Konfiguration für Systemmails
/// wie Registrierungs- und Passwortrücksetz-E-Mails. Die Werte liegen in einer dedizierten Tabelle.
/// Das Passwort wird verschlüsselt abgelegt; der bestehende Wert bleibt erhalten,
/// wenn kein neues Passwort eingegeben wird.
/// </summary>
public class SystemSmtpService
{
    private readonly ApplicationDbContext _db;
    private readonly ISmtpSecretProtector _smtpSecretProtector;

    public SystemSmtpService(ApplicationDbContext db, ISmtpSecretProtector smtpSecretProtector)
    {
        _db = db;
        _smtpSecretProtector = smtpSecretProtector;
    }

    public async Task<SystemSmtpSetting?> GetAsync() =>
        await _db.SystemSmtpSettings.AsNoTracking().FirstOrDefaultAsync();

    /// <summary>
    /// Complete means non-empty host and sender address plus a positive port; user and password are
    /// optional, as for relay servers without login.
    /// </summary>
    public async Task<bool> IsConfiguredAsync() =>
        await _db.SystemSmtpSettings.AsNoTracking()
            .AnyAsync(s => s.Host != null && s.Host != string.Empty
                        && s.FromEmail != null && s.FromEmail != string.Empty
                        && s.Port > 0);

    public async Task<ServiceResult> UpdateAsync(string host, int port, string? user, string? password, string fromEmail, string fromName, bool useSsl)
    {
        // Treated as a single-row table: the first row is updated, and one is created on first
        // save.
        var settings = await _db.SystemSmtpSettings.FirstOrDefaultAsync();
        if (settings == null)
        {
            settings = new SystemSmtpSetting();
            _db.SystemSmtpSettings.Add(settings);
        }

        // Blank input is stored as null, so IsConfiguredAsync reports the setting as incomplete.
        settings.Host = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        // Zero or negative ports fall back to 587, so a saved row always has a positive port.
        settings.Port = port > 0 ? port : 587;
        settings.User = string.IsNullOrWhiteSpace(user) ? null : user.Trim();

        // Neues Passwort verschlüsseln; bestehendes Passwort bleibt erhalten, wenn kein neues eingegeben wird.
        if (!string.IsNullOrWhiteSpace(password))
        {
            (settings.Password, settings.PasswordSalt) = _smtpSecretProtector.Protect(password!);
        }

        // The sender address is not validated here; a blank value leaves the configuration
        // incomplete.
        settings.FromEmail = string.IsNullOrWhiteSpace(fromEmail) ? null : fromEmail.Trim();
        settings.FromName = string.IsNullOrWhiteSpace(fromName) ? null : fromName.Trim();
        settings.UseSsl = useSsl;

        // Always succeeds; failures surface only as exceptions from SaveChangesAsync.
        await _db.SaveChangesAsync();
        return ServiceResult.Success();
    }
}
