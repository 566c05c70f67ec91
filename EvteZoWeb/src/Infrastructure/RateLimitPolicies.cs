using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Marks an endpoint that sends mail to an anonymous recipient. Only such endpoints draw from the global
/// anonymous-mail budget.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AnonymousMailEndpointAttribute : Attribute
{
}

/// <summary>
/// Request partitioning behind the <see cref="RateLimitOptions"/> policies: one independent in-process fixed-window
/// limiter per partition key.
/// </summary>
public static class RateLimitPolicies
{
    /// <summary>Partition of requests excluded from limiting – the limit is disabled.</summary>
    public const string UnlimitedKey = "unlimited";

    /// <summary>The client's IP address, or "unknown".</summary>
    public static string ClientAddress(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    /// <summary>The order a receipt request refers to, taken from the route.</summary>
    public static string ReceiptOrder(HttpContext context) =>
        "order:" + (context.Request.RouteValues["orderId"]?.ToString() ?? "unknown");

    /// <summary>A fixed-window limiter for the key, or no limiter when the window is not usable.</summary>
    public static RateLimitPartition<string> Partition(RateLimitWindow window, string key) =>
        window.IsUsable
            ? RateLimitPartition.GetFixedWindowLimiter(key, _ =>
                new FixedWindowRateLimiterOptions { PermitLimit = window.Limit, Window = window.Window })
            : RateLimitPartition.GetNoLimiter(UnlimitedKey);

    /// <summary>Adds one named fixed-window policy keeping request counts separate per partition key.</summary>
    public static void AddWindow(RateLimiterOptions options, string policyName, RateLimitWindow window,
        Func<HttpContext, string> partitionKey)
    {
        // The key function runs on every request, and a window that is not usable sends all
        // requests to one unlimited partition. Example with Login at 10 per 5 minutes: each client
        // address gets its own limiter allowing ten attempts per five-minute window, while all
        // requests without a remote address share the "unknown" key and therefore one budget.
        options.AddPolicy(policyName, context => Partition(window, partitionKey(context)));
    }

    /// <summary>
    /// One shared partition for all endpoints marked with <see cref="AnonymousMailEndpointAttribute"/>; every other
    /// request is not limited.
    /// </summary>
    public static RateLimitPartition<string> AnonymousMailTotal(HttpContext context, RateLimitWindow window) =>
        context.GetEndpoint()?.Metadata.GetMetadata<AnonymousMailEndpointAttribute>() is not null
            ? Partition(window, "anonymous-mail")
            : RateLimitPartition.GetNoLimiter("none");
}
