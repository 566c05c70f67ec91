namespace EvteZo.Web.Infrastructure;

/// <summary>
/// One fixed-window limit: up to <see cref="Limit"/> requests of that kind per <see cref="WindowMinutes"/> and
/// partition.
/// </summary>
public class RateLimitWindow
{
    /// <summary>
    /// Zero or negative disables this limit (see IsUsable).
    /// </summary>
    public int Limit { get; set; }

    /// <summary>
    /// Minutes; zero or negative disables the limit as well.
    /// </summary>
    public int WindowMinutes { get; set; }

    /// <summary>
    /// Parameterless constructor so the window can be bound from configuration.
    /// </summary>
    public RateLimitWindow()
    {
    }

    public RateLimitWindow(int limit, int windowMinutes)
    {
        Limit = limit;
        WindowMinutes = windowMinutes;
    }

    /// <summary>True when both values describe a working limit (non positive values disable the limit).</summary>
    public bool IsUsable => Limit > 0 && WindowMinutes > 0;

    public TimeSpan Window => TimeSpan.FromMinutes(WindowMinutes);

    /// <summary>
    /// Example: a limit of 3 per 60 minutes reads "3/60min".
    /// </summary>
    public override string ToString() => $"{Limit}/{WindowMinutes}min";
}

/// <summary>
/// In-process fixed-window rate limits guarding the endpoints an anonymous visitor can trigger: self-service
/// registration, anonymous mail sends, receipts and public login attempts. Limits are per application
/// instance – deployments with several instances multiply the effective allowance.
/// </summary>
public class RateLimitOptions
{
    /// <summary>
    /// Configuration section these limits are bound from.
    /// </summary>
    public const string SectionName = "RateLimits";

    /// <summary>
    /// Policy names must match the names the endpoints refer to; a renamed constant leaves those
    /// endpoints unlimited or unresolved.
    /// </summary>
    public const string RegistrationPolicy = "registration";
    public const string MailPolicy = "mail";
    public const string LoginPolicy = "login";
    public const string ReceiptPolicy = "receipt";

    /// <summary>Master switch – false serves every request without any limiting.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Self-service association registrations per client IP address.</summary>
    public RateLimitWindow Registration { get; set; } = new(3, 60);

    /// <summary>Anonymous mail actions (recovery and login links) per client IP address.</summary>
    public RateLimitWindow Mail { get; set; } = new(5, 10);

    /// <summary>Receipt requests per order.</summary>
    public RateLimitWindow Receipt { get; set; } = new(3, 10);

    /// <summary>
    /// Anonymous mail actions across all client IP addresses together – a last-resort cap against address rotation
    /// and distributed bursts.
    /// </summary>
    public RateLimitWindow AnonymousMailTotal { get; set; } = new(20, 60);

    /// <summary>Login attempts per client IP address.</summary>
    public RateLimitWindow Login { get; set; } = new(10, 5);
}
