using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>Form data for creating and editing an article.</summary>
public class ArticleFormViewModel
{
    /// <summary>Present when editing, empty when creating.</summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable so Required fires when no category is picked; a plain Guid would bind to Guid.Empty
    /// and pass.
    /// </summary>
    [Required(ErrorMessage = "Bitte eine Kategorie wählen."), Display(Name = "Kategorie")]
    public Guid? CategoryId { get; set; }

    [Required(ErrorMessage = "Bitte einen Namen angeben."), StringLength(200), Display(Name = "Name")]
    public string Name { get; set; } = null!;

    /// <summary>Optional description.</summary>
    [Display(Name = "Beschreibung (optional)")]
    public string? Description { get; set; }

    /// <summary>
    /// New articles start active.
    /// </summary>
    [Display(Name = "Aktiv")]
    public bool IsActive { get; set; } = true;

    /// <summary>Age-restricted article (youth protection).</summary>
    [Display(Name = "Jugendschutz (ab 16/18)")]
    public bool AdultsOnly { get; set; }

    /// <summary>Ticked on edit to remove the existing image.</summary>
    public bool RemoveImage { get; set; }

    /// <summary>True on edit when an image is already stored for this article.</summary>
    public bool HasImage { get; set; }

    /// <summary>Cache-buster for the image URL.</summary>
    public Guid ImageVersion { get; set; }

    /// <summary>
    /// An empty Id means the form creates a new article.
    /// </summary>
    public bool IsEdit => Id != Guid.Empty;

    /// <summary>
    /// Never bound or validated, so a post cannot fill it and a missing list doesn't fail
    /// validation. It must be refilled before the form is shown again.
    /// </summary>
    [BindNever, ValidateNever]
    public SelectList? Categories { get; set; }
}
