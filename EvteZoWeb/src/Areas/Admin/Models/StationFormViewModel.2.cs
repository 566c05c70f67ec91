/*
 * Form model for creating or editing one station of an event, holding its name and the ids of the
 * categories assigned to it.
 */
using System.ComponentModel.DataAnnotations;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

public class StationFormViewModel
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }

    /// <summary>
    /// Fields marked BindNever and ValidateNever are neither read from the post nor validated, so
    /// they must be set again before the form is rendered.
    /// </summary>
    [BindNever, ValidateNever]
    public string? EventName { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben.")]
    [StringLength(100)]
    [Display(Name = "Name")]
    public string Name { get; set; } = null!;

    public IList<Guid> CategoryIds { get; set; } = new List<Guid>();

    [BindNever, ValidateNever]
    public IList<Category> Categories { get; set; } = null!;

    public string? AccessUrl { get; set; }
    public string? AccessQr { get; set; }

    /// <summary>
    /// An empty Id marks a new station.
    /// </summary>
    public bool IsEdit => Id != Guid.Empty;
}
