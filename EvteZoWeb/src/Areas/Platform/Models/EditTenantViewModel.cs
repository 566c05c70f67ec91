/*
 * Holds the editable fields of an existing club, identified by Id. Slug accepts only lowercase a
 * to z, digits and hyphens, 2 to 100 characters, so "club-7" passes and "Club 7" fails.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class EditTenantViewModel
{
    public Guid Id { get; set; }

    [Required]
    [Display(Name = "Vereinsname")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Kürzel (für Links)")]
    [RegularExpression("^[a-z0-9-]+$", ErrorMessage = "Nur Kleinbuchstaben, Ziffern und Bindestriche.")]
    [StringLength(100, MinimumLength = 2)]
    public string Slug { get; set; } = string.Empty;

    [Required(ErrorMessage = "Bitte eine Info-E-Mail angeben.")]
    [EmailAddress]
    [Display(Name = "Info-E-Mail (Systemnachrichten)")]
    [StringLength(256)]
    public string InfoEmail { get; set; } = string.Empty;
}
