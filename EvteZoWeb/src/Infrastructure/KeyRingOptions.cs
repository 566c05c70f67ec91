namespace EvteZo.Web.Infrastructure;

/// <summary>
/// How the built-in ASP.NET Core data protection system (<c>IDataProtectionProvider</c>) persists its key ring.
/// </summary>
public class KeyRingOptions
{
    /// <summary>
    /// Configuration section these settings are bound from.
    /// </summary>
    public const string SectionName = "DataProtection";

    /// <summary>
    /// Both the default folder name and the fallback application name; changing it moves the
    /// default key location, so keys stored under the old name are no longer found.
    /// </summary>
    public const string DefaultApplicationName = "BestellBar";

    /// <summary>
    /// Default key ring location under <see cref="Environment.SpecialFolder.CommonApplicationData"/>. Losing the ring
    /// invalidates cookies, CSRF tokens and every purpose-bound token.
    /// </summary>
    public static string DefaultKeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DefaultApplicationName, "keys");

    /// <summary>
    /// Optional explicit folder for the key ring. Leave empty for <see cref="DefaultKeyPath"/>.
    /// </summary>
    public string KeyPath { get; set; } = string.Empty;

    /// <summary>
    /// Effective on-disk folder: <see cref="KeyPath"/> when set, otherwise <see cref="DefaultKeyPath"/>.
    /// </summary>
    public string ResolvedKeyPath => string.IsNullOrWhiteSpace(KeyPath) ? DefaultKeyPath : KeyPath.Trim();

    /// <summary>
    /// Shared application name isolating this app's keys within the key store. Keep it identical across every
    /// instance of the same installation so their protected tokens interoperate.
    /// </summary>
    public string ApplicationName { get; set; } = string.Empty;

    /// <summary>
    /// A blank value falls back to the default; surrounding whitespace is trimmed, so " Club " and
    /// "Club" isolate keys the same way.
    /// </summary>
    public string ResolvedApplicationName => string.IsNullOrWhiteSpace(ApplicationName)
        ? DefaultApplicationName
        : ApplicationName.Trim();

    /// <summary>
    /// Whether to DPAPI-protect key material at rest. Enabled by default.
    /// </summary>
    public bool ProtectKeysWithDpapi { get; set; } = true;
}
