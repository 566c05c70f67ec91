namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Settings of the hosted installation.
/// </summary>
public class HostingOptions
{
    public const string SectionName = "Hosting";

    /// <summary>
    /// When set to a positive port, requests over plain HTTP are redirected to the HTTPS endpoint on this port.
    /// Unset leaves plain-HTTP requests untouched.
    /// </summary>
    public int? HttpsRedirectPort { get; set; }

    /// <summary>
    /// Unset, zero and negative ports all leave the redirect off.
    /// </summary>
    public bool RedirectsToHttps => HttpsRedirectPort is > 0;
}
