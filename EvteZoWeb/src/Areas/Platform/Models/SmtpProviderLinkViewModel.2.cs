/*
 * Shared form model for creating and editing a help link. Id stays Guid.Empty on create and names
 * the link on edit.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class SmtpProviderLinkViewModel
{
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
