namespace EvteZo.Web.Models;

/// <summary>One step of a breadcrumb; the last one usually has no link.</summary>
public record BreadcrumbItem(string Label, string? Url = null);
