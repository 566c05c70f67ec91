/*
 * Holds the tenant settings form, whose validation attributes cover club name, info e-mail,
 * currency and the nested SMTP block. MVC validation also descends into the nested
 * SmtpSettingsViewModel, so SMTP errors block the same submit. The flags that control where the
 * logo appears are plain booleans with no validation.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// The tenant's own settings page: club name, info e-mail, currency, SMTP
/// configuration and where the logo is shown.
/// </summary>
public class SettingsViewModel
{
    [Required(ErrorMessage = "Bitte einen Vereinsnamen angeben.")]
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

    /// <summary>SMTP configuration.</summary>
    public SmtpSettingsViewModel Smtp { get; set; } = new();

    [Display(Name = "Logo auf der Gäste-Seite anzeigen")]
    public bool ShowLogoOnVisitor { get; set; }

    [Display(Name = "Logo auf der Menükarte anzeigen")]
    public bool ShowLogoOnMenu { get; set; }

    [Display(Name = "Logo auf der E-Mail Quittung anzeigen")]
    public bool ShowLogoOnReceipt { get; set; }
}

/// <summary>
/// Every SMTP field is optional, so an empty block passes validation. The defaults are port 587
/// with SSL/TLS on.
/// </summary>
public class SmtpSettingsViewModel
{
    [Display(Name = "Server (Host)")]
    [StringLength(256)]
    public string? Host { get; set; }

    /// <summary>
    /// The Range check runs even when Host is empty, so Port must always be between 1 and 65535;
    /// the default of 587 already meets it.
    /// </summary>
    [Range(1, 65535)]
    [Display(Name = "Port")]
    public int Port { get; set; } = 587;

    [Display(Name = "SSL/TLS verwenden")]
    public bool UseSsl { get; set; } = true;

    [Display(Name = "Benutzername")]
    [StringLength(256)]
    public string? User { get; set; }

    /// <summary>
    /// The password may be left empty; HasStoredPassword separately tells whether one is already
    /// stored.
    /// </summary>
    [Display(Name = "Passwort")]
    [DataType(DataType.Password)]
    [StringLength(512)]
    public string? Password { get; set; }

    [EmailAddress]
    [Display(Name = "Absender-Adresse")]
    [StringLength(256)]
    public string? FromEmail { get; set; }

    [Display(Name = "Absender-Name")]
    [StringLength(200)]
    public string? FromName { get; set; }

    /// <summary>True when a password is already stored.</summary>
    public bool HasStoredPassword { get; set; }

    /// <summary>True when the platform provides a system SMTP config.</summary>
    public bool SystemSmtpConfigured { get; set; }

    /// <summary>
    /// No validation links this choice to SystemSmtpConfigured, so it can be ticked even when the
    /// platform reports no system configuration.
    /// </summary>
    [Display(Name = "System-SMTP der Plattform verwenden")]
    public bool UseSystemSmtp { get; set; }
}
