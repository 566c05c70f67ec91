/*
 * Carries the form for creating a user: all three fields are required, the e-mail must be a
 * well-formed address, and the initial password must be 8 to 100 characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

public class CreateUserViewModel
{
    [Required]
    [Display(Name = "Name")]
    [StringLength(256)]
    public string DisplayName { get; set; } = string.Empty;

    [Required]
    [EmailAddress]
    [Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;

    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Initiales Passwort")]
    [StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen.")]
    public string Password { get; set; } = string.Empty;
}
