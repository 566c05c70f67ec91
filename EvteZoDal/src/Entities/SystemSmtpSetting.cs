namespace EvteZo.Dal.Entities;

/// <summary>The platform's own SMTP server for system mails (single row).</summary>
public class SystemSmtpSetting
{
    public Guid Id { get; set; }
    public string? Host { get; set; }
    public int Port { get; set; } = 587;
    public string? User { get; set; }
    /// <summary>Encrypted through ISmtpSecretProtector, never plain text.</summary>
    public string? Password { get; set; }
    public byte[]? PasswordSalt { get; set; }
    public string? FromEmail { get; set; }
    public string? FromName { get; set; }
    public bool UseSsl { get; set; } = true;
}
