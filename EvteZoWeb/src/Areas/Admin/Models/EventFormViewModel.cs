/*
 * Binds the admin form for creating or editing an event; validation attributes limit the name and
 * currency length, and an empty Id marks the create case.
 */
using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for creating and editing an event.</summary>
public class EventFormViewModel
{
    /// <summary>Present when editing, empty when creating.</summary>
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben."), StringLength(200), Display(Name = "Name")]
    public string Name { get; set; } = null!;

    [Display(Name = "Von")]
    public DateOnly EventDate { get; set; }

    /// <summary>Optional end date.</summary>
    [Display(Name = "Bis")]
    public DateOnly? EndDate { get; set; }

    /// <summary>
    /// StringLength(3) only caps the length, so a one- or two-character currency still passes
    /// validation.
    /// </summary>
    [Required(ErrorMessage = "Bitte eine Währung angeben."), StringLength(3, ErrorMessage = "Maximal 3 Zeichen."), Display(Name = "Währung")]
    public string Currency { get; set; } = null!;

    /// <summary>Per-event tracking modes.</summary>
    [Display(Name = "Keine Auslieferungskontrolle")]
    public bool SkipDeliveryTracking { get; set; }

    [Display(Name = "Keine Stationskontrolle")]
    public bool SkipStationTracking { get; set; }

    /// <summary>
    /// Guid.Empty means create; any other Id, as bound from the edit form, means edit.
    /// </summary>
    public bool IsEdit => Id != Guid.Empty;
}
