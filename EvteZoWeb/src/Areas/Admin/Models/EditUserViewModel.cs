using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for editing a tenant user's name and e-mail.</summary>
public class EditUserViewModel
{
    /// <summary>
    /// Id of the user being edited, posted back from the form.
    /// </summary>
    public Guid Id { get; set; }

    [Required, Display(Name = "Name"), StringLength(256)]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Limited to 256 characters.
    /// </summary>
    [Required, EmailAddress, Display(Name = "E-Mail"), StringLength(256)]
    public string Email { get; set; } = string.Empty;
}
