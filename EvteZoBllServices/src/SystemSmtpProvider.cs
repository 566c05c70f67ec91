using EvteZo.Dal;

using Microsoft.EntityFrameworkCore;

namespace EvteZo.Bll.Services;

/// <summary>
/// Bereitstellung der zentralen (mandantenübergreifenden) SMTP-Konfiguration für Systemmails
/// wie Registrierungs- und Passwortrücksetz-E-Mails. Die Werte liegen in der dedizierten Tabelle
/// <see cref="EvteZo.Dal.Entities.SystemSmtpSetting"/>.
/// </summary>
public class SystemSmtpProvider
{
    private readonly ApplicationDbContext _db;

    /// <summary>
    /// Cached per instance after the first query; later changes to the settings are not seen by the
    /// same instance.
    /// </summary>
    private bool? _configured;

    public SystemSmtpProvider(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>Vollständig konfiguriert (Host, Port, FromEmail)? Für Systemmails (z. B. Registrierung).</summary>
    public bool IsConfigured =>
        _configured ??= _db.SystemSmtpSettings.AsNoTracking()
            .Any(s => s.Host != null && s.Host != string.Empty
                   && s.FromEmail != null && s.FromEmail != string.Empty
                   && s.Port > 0);
}
