/*
 * Carries the article create and edit form between controller and view. Its annotations reject a
 * missing category, a missing name or a name over 200 characters, and IsEdit is true for any Id
 * other than Guid.Empty.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EvteZo.Web.Areas.Admin.Models;

public class ArticleFormViewModel
{
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable so that an empty dropdown choice binds to null and fails Required, instead of
    /// passing as Guid.Empty.
    /// </summary>
    [Required(ErrorMessage = "Bitte eine Kategorie wählen.")]
    [Display(Name = "Kategorie")]
    public Guid? CategoryId { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen angeben."), StringLength(200)]
    [Display(Name = "Name")]
    public string Name { get; set; } = default!;

    [Display(Name = "Beschreibung (optional)")]
    public string? Description { get; set; }

    [Display(Name = "Aktiv")]
    public bool IsActive { get; set; } = true;

    [Display(Name = "Jugendschutz (ab 16/18)")]
    public bool AdultsOnly { get; set; }

    public bool RemoveImage { get; set; }
    public bool HasImage { get; set; }
    public Guid ImageVersion { get; set; }

    /// <summary>
    /// Excluded from binding and validation, so it is null after a post and must be set again
    /// before the form is redisplayed.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    [Microsoft.AspNetCore.Mvc.ModelBinding.BindNever]
    public SelectList? Categories { get; set; }

    public bool IsEdit => Id != Guid.Empty;
}
