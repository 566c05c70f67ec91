using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

/// <summary>Ansicht/Eingabe der E-Mail an alle Vereins-Info-Adressen.</summary>
public class BroadcastViewModel
{
    /// <summary>Anzahl der Empfaenger (Info-E-Mails der Vereine).</summary>
    public int RecipientCount { get; set; }

    /// <summary>Absender (eingeloggter SuperAdmin, Nur-Anzeige).</summary>
    public string? FromAddress { get; set; }

    /// <summary>
    /// Filled on the server by BuildAsync; when false, the POST stops with an error before any mail
    /// is sent.
    /// </summary>
    public bool SystemSmtpConfigured { get; set; }

    /// <summary>
    /// Trimmed before sending; at most 200 characters.
    /// </summary>
    [Required(ErrorMessage = "Bitte einen Betreff angeben.")]
    [Display(Name = "Betreff")]
    [StringLength(200)]
    public string Subject { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte einen Nachrichtentext angeben.")]
    [Display(Name = "Nachricht")]
    [StringLength(20_000)]
    public string Body { get; set; } = string.Empty;
}
