/*
 * Carries the form for one menu item of an event: a price from 0 to 100000, a non-negative
 * quantity and an availability flag.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace EvteZo.Web.Areas.Admin.Models;

public class MenuItemFormViewModel
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }

    /// <summary>
    /// These three names are display text; validation skips them, but they are not excluded from
    /// binding.
    /// </summary>
    [ValidateNever]
    public string? EventName { get; set; }

    [ValidateNever]
    public string? CategoryName { get; set; }

    [ValidateNever]
    public string? ArticleName { get; set; }

    [Range(0, 100000, ErrorMessage = "Bitte einen gültigen Preis angeben.")]
    [Display(Name = "Preis")]
    public decimal Price { get; set; }

    [Range(0, int.MaxValue, ErrorMessage = "Bitte eine gültige Menge angeben.")]
    [Display(Name = "Verfügbare Menge")]
    public int Quantity { get; set; }

    [Display(Name = "Verfügbar (auf der Menükarte sichtbar)")]
    public bool IsAvailable { get; set; }
}
