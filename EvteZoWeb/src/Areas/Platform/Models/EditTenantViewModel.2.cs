/*
 * Edit form for an existing club. It carries the Id plus the same name, slug and info e-mail rules
 * as the create form, without the admin account fields.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Platform.Models;

public class EditTenantViewModel
{
    /// <summary>
    /// Has no validation, so it is Guid.Empty when the form does not post it.
    /// </summary>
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
