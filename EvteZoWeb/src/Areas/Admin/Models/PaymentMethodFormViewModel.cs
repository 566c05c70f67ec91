/*
 * Holds the create or edit form for a payment method; a new method keeps Id as Guid.Empty, which
 * IsEdit uses to tell the two modes apart.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Edits a payment method (name + active flag).
/// </summary>
public class PaymentMethodFormViewModel
{
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben.")]
    [StringLength(100)]
    [Display(Name = "Name")]
    public string Name { get; set; } = null!;

    [Display(Name = "Aktiv")]
    public bool IsActive { get; set; } = true;

    public bool IsEdit => Id != Guid.Empty;
}
