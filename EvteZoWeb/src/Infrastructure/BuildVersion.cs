using System.Reflection;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// The running build's release version. The InformationalVersion may carry a "+&lt;commit sha&gt;" suffix that is
/// noise to organisers, so only the part before it is used; unstamped builds fall back to the three-part assembly
/// version or "unbekannt".
/// </summary>
public static class BuildVersion
{
    private static string Resolve()
    {
        var assembly = Assembly.GetEntryAssembly();
        var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            // Example: "1.4.2+abc123" gives "1.4.2"; a version without '+' is used as is.
            return plus < 0 ? informational : informational[..plus];
        }

        return assembly?.GetName().Version?.ToString(3) ?? "unbekannt";
    }

    /// <summary>
    /// Resolved once when the type is first used and unchanged for the rest of the process.
    /// </summary>
    public static string Current { get; } = Resolve();
}
