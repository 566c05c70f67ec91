/*
 * Form model for the broadcast page. Subject and Body are posted and validated, while the other
 * properties are filled in by the controller only for display and for the send check.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class BroadcastViewModel
{
    [Required(ErrorMessage = "Bitte einen Betreff angeben.")]
    [Display(Name = "Betreff")]
    [StringLength(200)]
    public string Subject { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte einen Nachrichtentext angeben.")]
    [Display(Name = "Nachricht")]
    [StringLength(20000)]
    public string Body { get; set; } = string.Empty;

    /// <summary>Anzahl der Empfängeradressen (Vereins-Info-E-Mails).</summary>
    public int RecipientCount { get; set; }

    /// <summary>Adresse des angemeldeten Plattform-Admins (Hinweis: von welcher Adresse gesendet wird).</summary>
    public string? FromAddress { get; set; }
    /// <summary>
    /// Set on the server by BuildAsync. When it is false, the POST stops before any recipient is
    /// loaded.
    /// </summary>
    public bool SystemSmtpConfigured { get; set; }
}
