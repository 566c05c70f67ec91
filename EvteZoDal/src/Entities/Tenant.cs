namespace EvteZo.Dal.Entities;

/// <summary>A club (Verein) with its settings, logo switches and own SMTP server.</summary>
public class Tenant
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string InfoEmail { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string Currency { get; set; } = "CHF";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public bool HasLogo { get; set; }
    public Guid LogoVersion { get; set; }
    public bool ShowLogoOnVisitor { get; set; }
    public bool ShowLogoOnMenu { get; set; }
    public bool ShowLogoOnReceipt { get; set; }

    public bool UseSystemSmtp { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public string? SmtpUser { get; set; }
    /// <summary>Encrypted through ISmtpSecretProtector, never plain text.</summary>
    public string? SmtpPassword { get; set; }
    public byte[]? SmtpPasswordSalt { get; set; }
    public string? SmtpFromEmail { get; set; }
    public string? SmtpFromName { get; set; }
    public bool SmtpUseSsl { get; set; } = true;

    /// <summary>The club's own server has host, sender address and port.</summary>
    public bool IsSmtpConfigured =>
        !string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(SmtpFromEmail) && SmtpPort > 0;

    public ICollection<Event> Events { get; set; } = new List<Event>();
}
