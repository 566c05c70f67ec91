using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

/// <summary>
/// Edits one menu item: its availability, quantity and price in the event.
/// The event/article/category names are display context only.
/// </summary>
public class MenuItemFormViewModel
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }

    /// <summary>
    /// ValidateNever only skips validation. These names still bind if the form posts them, so null!
    /// holds only once the action has filled them.
    /// </summary>
    [ValidateNever]
    public string EventName { get; set; } = null!;

    [ValidateNever]
    public string CategoryName { get; set; } = null!;

    [ValidateNever]
    public string ArticleName { get; set; } = null!;

    [Range(0, 100000, ErrorMessage = "Bitte einen gültigen Preis angeben.")]
    [Display(Name = "Preis")]
    public decimal Price { get; set; }

    /// <summary>
    /// Negative quantities fail validation, while zero passes.
    /// </summary>
    [Range(0, int.MaxValue, ErrorMessage = "Bitte eine gültige Menge angeben.")]
    [Display(Name = "Verfügbare Menge")]
    public int Quantity { get; set; }

    [Display(Name = "Verfügbar (auf der Menükarte sichtbar)")]
    public bool IsAvailable { get; set; }
}
