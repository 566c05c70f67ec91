/*
 * Holds the system SMTP form. Every text field is optional; Port defaults to 587 and must lie in 1
 * to 65535, and UseSsl defaults to true. HasStoredPassword is a plain flag with no validation.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class SystemSmtpViewModel
{
    [Display(Name = "Server (Host)")]
    [StringLength(256)]
    public string? Host { get; set; }

    [Display(Name = "Port")]
    [Range(1, 65535)]
    public int Port { get; set; } = 587;

    [Display(Name = "Benutzername")]
    [StringLength(256)]
    public string? User { get; set; }

    [Display(Name = "Passwort")]
    [StringLength(512)]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    [Display(Name = "SSL/TLS verwenden")]
    public bool UseSsl { get; set; } = true;

    [Display(Name = "Absender-Adresse")]
    [EmailAddress]
    [StringLength(256)]
    public string? FromEmail { get; set; }

    [Display(Name = "Absender-Name")]
    [StringLength(200)]
    public string? FromName { get; set; }

    public bool HasStoredPassword { get; set; }
}
