/*
 * Carries the user edit form: the id, plus a required display name and a required, well-formed
 * e-mail, each at most 256 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

public class EditUserViewModel
{
    public Guid Id { get; set; }

    [Required]
    [StringLength(256)]
    [Display(Name = "Name")]
    public string DisplayName { get; set; } = string.Empty;

    [Required]
    [EmailAddress]
    [StringLength(256)]
    [Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;
}
