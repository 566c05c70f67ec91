/*
 * Carries the event form: a required name of up to 200 characters, a start date and an optional
 * end date, with IsEdit true for any Id other than Guid.Empty.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

public class EventFormViewModel
{
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben."), StringLength(200)]
    [Display(Name = "Name")]
    public string Name { get; set; } = default!;

    [Display(Name = "Von")]
    public DateOnly EventDate { get; set; }

    [Display(Name = "Bis")]
    public DateOnly? EndDate { get; set; }

    public bool IsEdit => Id != Guid.Empty;
}
