/*
 * Carries an event id and the required name, at most 200 characters, for the duplicated event.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

public class DuplicateEventViewModel
{
    public Guid Id { get; set; }

    [Required]
    [StringLength(200)]
    [Display(Name = "Name des neuen Anlasses")]
    public string Name { get; set; } = string.Empty;
}
