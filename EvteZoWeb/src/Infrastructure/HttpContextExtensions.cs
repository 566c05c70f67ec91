using EvteZo.Common;

namespace EvteZo.Web.Infrastructure;

public static class HttpContextExtensions
{
    /// <summary>
    /// HttpContextTenantProvider checks this item first, so it overrides any "tid" claim for the
    /// rest of the request.
    /// </summary>
    public static void UseTenant(this HttpContext context, Guid tenantId) => context.Items[HttpContextTenantProvider.TenantItemKey] = tenantId;

    /// <summary>Writes a <see cref="ServiceResult"/> into TempData for display on the next view.</summary>
    public static void Report(this Microsoft.AspNetCore.Mvc.Controller controller, ServiceResult result, string successMessage, string? errorPrefix = null)
    {
        // The prefix is joined without a separator: errors ["A.", "B."] with prefix "Fehler: "
        // give "Fehler: A. B.", so the prefix must bring its own trailing space.
        var errors = string.Join(" ", result.Errors);
        controller.TempData[result.Succeeded ? "Success" : "Error"] = result.Succeeded
            ? successMessage : string.IsNullOrEmpty(errorPrefix) ? errors : errorPrefix + errors;
    }
}
