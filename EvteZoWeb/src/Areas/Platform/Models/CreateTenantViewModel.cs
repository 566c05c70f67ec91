using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

/// <summary>Verein (Tenant) inkl. erstem Verein-Admin anlegen.</summary>
public class CreateTenantViewModel
{
    [Required]
    [Display(Name = "Vereinsname")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Only lowercase letters, digits and hyphens, 2 to 100 characters. For example, "jk-club-1"
    /// passes, while "SOLLAZO Club" fails on the capitals and the space.
    /// </summary>
    [Required]
    [Display(Name = "Kürzel (für Links)")]
    [RegularExpression("^[a-z0-9-]+$", ErrorMessage = "Nur Kleinbuchstaben, Ziffern und Bindestriche.")]
    [StringLength(100, MinimumLength = 2)]
    public string Slug { get; set; } = string.Empty;

    /// <summary>
    /// Required here, because club info addresses are the recipients of platform broadcasts.
    /// </summary>
    [Required(ErrorMessage = "Bitte eine Info-E-Mail angeben.")]
    [EmailAddress]
    [Display(Name = "Info-E-Mail (Systemnachrichten)")]
    [StringLength(256)]
    public string InfoEmail { get; set; } = string.Empty;

    [Required]
    [EmailAddress]
    [Display(Name = "E-Mail des Vereins-Admins")]
    public string AdminEmail { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Name des Vereins-Admins")]
    [StringLength(256)]
    public string AdminDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// At least 8 and at most 100 characters by this model's rule.
    /// </summary>
    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Initiales Passwort")]
    [StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen.")]
    public string AdminPassword { get; set; } = string.Empty;
}
