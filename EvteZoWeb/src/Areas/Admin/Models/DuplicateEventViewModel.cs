using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for duplicating an event under a new name.</summary>
public class DuplicateEventViewModel
{
    /// <summary>
    /// Id of the event that is copied; the copy gets Name.
    /// </summary>
    public Guid Id { get; set; }

    [Required, StringLength(200), Display(Name = "Name des neuen Anlasses")]
    public string Name { get; set; } = string.Empty;
}
