using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Admin model for the verein settings — name, info e-mail, currency, logo display and SMTP.
/// </summary>
public class SettingsViewModel
{
    [Required]
    [Display(Name = "Vereinsname")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte eine Info-E-Mail angeben.")]
    [EmailAddress]
    [Display(Name = "Info-E-Mail (Systemnachrichten)")]
    [StringLength(256)]
    public string InfoEmail { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte eine Währung angeben.")]
    [Display(Name = "Währung")]
    [StringLength(3, ErrorMessage = "Maximal 3 Zeichen.")]
    public string Currency { get; set; } = "CHF";

    /// <summary>Whether the Verein's logo is shown on the visitor page.</summary>
    [Display(Name = "Logo auf der Gäste-Seite anzeigen")]
    public bool ShowLogoOnVisitor { get; set; }

    /// <summary>Whether the Verein's logo is shown on the menu card.</summary>
    [Display(Name = "Logo auf der Menükarte anzeigen")]
    public bool ShowLogoOnMenu { get; set; }

    /// <summary>
    /// Initialised so the nested SMTP block is never null when the page binds without SMTP fields.
    /// </summary>
    public SmtpSettingsViewModel Smtp { get; set; } = new();
}

/// <summary>Per-Verein SMTP block on the settings page.</summary>
public class SmtpSettingsViewModel
{
    [Display(Name = "System-SMTP der Plattform verwenden")]
    public bool UseSystemSmtp { get; set; }

    /// <summary>
    /// Display-only flag telling the page whether the platform has a system SMTP to fall back on.
    /// </summary>
    public bool SystemSmtpConfigured { get; set; }

    [Display(Name = "Server (Host)")]
    [StringLength(256)]
    public string? Host { get; set; }

    /// <summary>
    /// Defaults to 587, the usual mail submission port; the range allows every valid TCP port.
    /// </summary>
    [Display(Name = "Port")]
    [Range(1, 65535)]
    public int Port { get; set; } = 587;

    [Display(Name = "SSL/TLS verwenden")]
    public bool UseSsl { get; set; } = true;

    [Display(Name = "Benutzername")]
    [StringLength(256)]
    public string? User { get; set; }

    /// <summary>
    /// Left empty when unchanged; HasStoredPassword tells the page that a password already exists.
    /// </summary>
    [Display(Name = "Passwort")]
    [StringLength(512)]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    [Display(Name = "Absender-Adresse")]
    [EmailAddress]
    [StringLength(256)]
    public string? FromEmail { get; set; }

    [Display(Name = "Absender-Name")]
    [StringLength(200)]
    public string? FromName { get; set; }

    public bool HasStoredPassword { get; set; }
}
