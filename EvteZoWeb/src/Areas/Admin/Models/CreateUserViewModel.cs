/*
 * Carries the admin form for a new tenant user; data annotations reject an empty name, a malformed
 * e-mail, or a password shorter than 8 or longer than 100 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for creating a tenant user with an initial password.</summary>
public class CreateUserViewModel
{
    [Required, Display(Name = "Name"), StringLength(256)]
    public string DisplayName { get; set; } = string.Empty;

    [Required, EmailAddress, Display(Name = "E-Mail")]
    public string Email { get; set; } = string.Empty;

    [Required, DataType(DataType.Password), Display(Name = "Initiales Passwort"), StringLength(100, MinimumLength = 8, ErrorMessage = "Mindestens 8 Zeichen.")]
    public string Password { get; set; } = string.Empty;
}
