/*
 * Carries the label and URL for creating or editing one help link. Both are required; the label is
 * capped at 100 characters, and the URL is capped at 1000 and must be an absolute http, https or
 * ftp address.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

/// <summary>Ein (Standard-)Hilfe-Link eines E-Mail-Dienstleisters anlegen/bearbeiten.</summary>
public class SmtpProviderLinkViewModel
{
    /// <summary>Leer beim Anlegen, gesetzt beim Bearbeiten.</summary>
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte eine Bezeichnung angeben.")]
    [StringLength(100)]
    [Display(Name = "Bezeichnung")]
    public string Label { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte eine URL angeben.")]
    [StringLength(1000)]
    [Url(ErrorMessage = "Bitte eine gültige URL angeben.")]
    [Display(Name = "URL")]
    public string Url { get; set; } = string.Empty;
}
