using System.ComponentModel.DataAnnotations;
using EvteZo.Dal.Entities;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Edits one station: its display name and which categories it covers.
/// </summary>
public class StationFormViewModel
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }

    [BindNever, ValidateNever]
    public string EventName { get; set; } = null!;

    [Required(ErrorMessage = "Bitte einen Namen eingeben.")]
    [StringLength(100)]
    [Display(Name = "Name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// These are bound from the posted checkboxes, and an empty list is valid, leaving the station
    /// with no category.
    /// </summary>
    [Display(Name = "Kategorien")]
    public IList<Guid> CategoryIds { get; set; } = [];

    /// <summary>
    /// The categories the picker offers.
    /// </summary>
    [BindNever, ValidateNever]
    public IList<Category> Categories { get; set; } = null!;

    /// <summary>
    /// This station's access link and its QR code; <c>null</c> when not available.
    /// </summary>
    public string? AccessUrl { get; set; }
    /// <summary>
    /// Unlike EventName and Categories, the two access values are not marked BindNever, so a post
    /// can bind them.
    /// </summary>
    public string? AccessQr { get; set; }

    public bool IsEdit => Id != Guid.Empty;
}
