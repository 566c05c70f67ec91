/*
 * Input for creating a club together with its first admin account in one form. It holds validation
 * rules only and has no logic of its own.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class CreateTenantViewModel
{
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

    [Required]
    [EmailAddress]
    [Display(Name = "E-Mail des Vereins-Admins")]
    public string AdminEmail { get; set; } = string.Empty;

    [Required]
    [Display(Name = "Name des Vereins-Admins")]
    [StringLength(256)]
    public string AdminDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The attribute only bounds the length to 8 to 100 characters. Other password rules are not
    /// checked here.
    /// </summary>
    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Initiales Passwort")]
    [StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen.")]
    public string AdminPassword { get; set; } = string.Empty;
}
