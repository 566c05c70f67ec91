/*
 * Carries the payment method form: a required name of at most 100 characters, active by default,
 * with a non-empty Id marking an edit.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

public class PaymentMethodFormViewModel
{
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben."), StringLength(100)]
    [Display(Name = "Name")]
    public string Name { get; set; } = default!;

    [Display(Name = "Aktiv")]
    public bool IsActive { get; set; } = true;

    public bool IsEdit => Id != Guid.Empty;
}
