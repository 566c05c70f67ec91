using System.ComponentModel.DataAnnotations;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for creating and editing a category.</summary>
public class CategoryFormViewModel
{
    /// <summary>Present when editing, empty when creating.</summary>
    public Guid Id { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen eingeben."), StringLength(100), Display(Name = "Name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// New categories start active.
    /// </summary>
    [Display(Name = "Aktiv")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// An empty Id means a new category is created.
    /// </summary>
    public bool IsEdit => Id != Guid.Empty;
}
