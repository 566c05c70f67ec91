/*
 * Form model for the system SMTP settings. All text fields are optional, so a partial
 * configuration can be saved; the port and SSL defaults match the ones GET uses when nothing is
 * stored.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class SystemSmtpViewModel
{
    [Display(Name = "Server (Host)")]
    [StringLength(256)]
    public string? Host { get; set; }

    /// <summary>
    /// Limits the value to the valid TCP port range.
    /// </summary>
    [Range(1, 65535)]
    [Display(Name = "Port")]
    public int Port { get; set; } = 587;

    [Display(Name = "Benutzername")]
    [StringLength(256)]
    public string? User { get; set; }

    [Display(Name = "Passwort")]
    [StringLength(512)]
    [DataType(DataType.Password)]
    public string? Password { get; set; }

    /// <summary>
    /// EmailAddressAttribute treats null as valid, so an empty sender address passes here.
    /// </summary>
    [EmailAddress]
    [Display(Name = "Absender-Adresse")]
    [StringLength(256)]
    public string? FromEmail { get; set; }

    [Display(Name = "Absender-Name")]
    [StringLength(200)]
    public string? FromName { get; set; }

    [Display(Name = "SSL/TLS verwenden")]
    public bool UseSsl { get; set; } = true;

    /// <summary>
    /// Only a display flag that the controller sets; it is never passed to UpdateAsync.
    /// </summary>
    public bool HasStoredPassword { get; set; }
}
