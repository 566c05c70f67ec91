using System.Text;

namespace EvteZo.Common.Security;

/// <summary>
/// Daten für die Einrichtung einer Authenticator-App (Google Authenticator, Microsoft
/// Authenticator, 1Password …): Adresse für den QR-Code und Geheimwert zum Abtippen.
/// </summary>
public static class AuthenticatorUri
{
    // Sechsstelliger Code – die übliche TOTP-Variante, die jede App kann.
    private const int Digits = 6;
    private const int KeyGroupSize = 4;

    /// <summary>
    /// Die «otpauth://»-Adresse, aus der die App den Code berechnet.
    ///
    /// issuer und account dienen nur der Anzeige in der App; secret ist der
    /// Base32-kodierte Geheimwert.
    /// </summary>
    public static string Build(string issuer, string account, string secretKey)
    {
        // The whole "issuer:account" label is escaped, so the colon becomes %3A. The issuer is
        // sent again as its own parameter.
        var label = Uri.EscapeDataString($"{issuer}:{account}");
        return $"otpauth://totp/{label}?secret={Uri.EscapeDataString(secretKey)}"
             + $"&issuer={Uri.EscapeDataString(issuer)}&digits={Digits}";
    }

    /// <summary>
    /// Der Geheimwert in Vierergruppen – zum Abtippen, falls der Scanner den
    /// QR-Code nicht liest (Browser ohne Kamera, kein zweites Gerät).
    /// </summary>
    public static string FormatKey(string secretKey)
    {
        if (string.IsNullOrEmpty(secretKey))
        {
            return string.Empty;
        }

        // Capacity is the length plus one space per full group. That is one more than needed when
        // the length is a multiple of four.
        var result = new StringBuilder(secretKey.Length + secretKey.Length / KeyGroupSize);
        // Example: "ABCDEFGHIJ" becomes "ABCD EFGH IJ"; the last group may be shorter than four.
        for (var start = 0; start < secretKey.Length; start += KeyGroupSize)
        {
            if (start > 0)
            {
                result.Append(' ');
            }

            result.Append(secretKey.AsSpan(start, Math.Min(KeyGroupSize, secretKey.Length - start)));
        }

        return result.ToString();
    }

    /// <summary>Entfernt Leerzeichen, wie sie die Apps beim Anzeigen einstreuen.</summary>
    public static string NormalizeCode(string? code)
    {
        // Null or blank input gives an empty string. Otherwise all whitespace is removed,
        // including inside: "123 456" becomes "123456".
        if (string.IsNullOrWhiteSpace(code))
        {
            return string.Empty;
        }

        var result = new StringBuilder(code.Length);
        foreach (var ch in code)
        {
            if (!char.IsWhiteSpace(ch))
            {
                result.Append(ch);
            }
        }

        return result.ToString();
    }

    public static string NormalizeRecoveryCode(string? code)
    {
        // Upper-casing makes recovery codes case-insensitive. Characters other than whitespace,
        // such as dashes, are kept.
        return NormalizeCode(code).ToUpperInvariant();
    }
}
