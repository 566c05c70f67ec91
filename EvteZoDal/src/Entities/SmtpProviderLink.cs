namespace EvteZo.Dal.Entities;

/// <summary>Help link to an SMTP provider, kept by the platform admin.</summary>
public class SmtpProviderLink
{
    public Guid Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}
