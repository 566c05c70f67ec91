using System.Text;

namespace EvteZo.Common.Security;

/// <summary>
/// Aufbau der für Authenticator-Apps üblichen Aktivierungs-URIs (<c>otpauth://</c>).
/// </summary>
public static class AuthenticatorUri
{
    // Standard-Stellenzahl (RFC 6238): 6 – ausdrücklich mitgegeben.
    private const int Digits = 6;

    // Die lesbare Schreibweise des geheimen Schlüssels für die manuelle Eingabe: in Vierergruppen,
    // damit er abgelesen und abgetippt werden kann, ohne sich dabei zu verzählen.
    private const int KeyGroupSize = 4;

    /// <summary>
    /// Aktivierungs-URI für TOTP mit Aussteller, Konto, geheimem Schlüssel und Stellenzahl.
    /// </summary>
    public static string Build(string issuer, string account, string secretKey)
    {
        // Issuer and account are escaped together as one label, so the colon separating them is
        // encoded too.
        string label = Uri.EscapeDataString($"{issuer}:{account}");
        return $"otpauth://totp/{label}?secret={Uri.EscapeDataString(secretKey)}"
            + $"&issuer={Uri.EscapeDataString(issuer)}&digits={Digits}";
    }

    /// <summary>
    /// Den geheimen Schlüssel in Vierergruppen mit Leerzeichen – nur für die lesbare Eingabe
    /// vorgesehen, derselbe Schlüssel steckt bereits in der Aktivierungs-URI.
    /// </summary>
    public static string FormatKey(string secretKey)
    {
        if (string.IsNullOrEmpty(secretKey))
        {
            return string.Empty;
        }

        // Capacity covers the key plus one separator per group, e.g. length 16 gives 20 and needs
        // 19.
        var result = new StringBuilder(secretKey.Length + secretKey.Length / KeyGroupSize);
        for (int i = 0; i < secretKey.Length; i += KeyGroupSize)
        {
            if (i > 0)
            {
                result.Append(' ');
            }

            // The last group may be shorter: a 10-character key becomes "ABCD EFGH IJ".
            result.Append(secretKey.AsSpan(i, Math.Min(KeyGroupSize, secretKey.Length - i)));
        }

        return result.ToString();
    }

    /// <summary>
    /// Einen eingegebenen Bestätigungscode normalisieren: Leerzeichen aller Art werden entfernt.
    /// </summary>
    public static string NormalizeCode(string? code)
    {
        // Null, empty or whitespace-only input all yield an empty string rather than null.
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        var result = new StringBuilder(code.Length);
        foreach (char c in code)
        {
            // Only whitespace is removed; other characters such as dashes stay, so the caller
            // still has to check that only digits remain.
            if (!char.IsWhiteSpace(c))
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Einen eingegebenen Wiederherstellungscode normalisieren: Leerzeichen werden entfernt,
    /// Gross- und Kleinschreibung wird angeglichen.
    /// </summary>
    public static string NormalizeRecoveryCode(string? code)
    {
        // Upper-casing uses the invariant culture so the result does not depend on the current
        // culture.
        return NormalizeCode(code).ToUpperInvariant();
    }
}
