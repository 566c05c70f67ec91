using System.Security.Cryptography;
using System.Text;

namespace EvteZo.Common.Security;

/// <summary>
/// Signierte Tisch-Tokens für QR-Codes. Die Signatur bindet Anlass und Tisch – der QR-Code
/// eines Tisches taugt nicht für einen anderen.
/// </summary>
public static class QrTokenHelper
{
    private const char SeparatorChar = '.';

    /// <summary>Token = Base64Url(Payload) + "." + Base64Url(HMAC-SHA256(Payload)).</summary>
    public static string Create(Guid eventId, Guid tableId, string secret)
    {
        // The payload is rebuilt from the expected IDs on validation, so the Guid format "N" and
        // the "|" separator must stay identical here and in BuildPayload.
        string payload = BuildPayload(eventId, tableId);
        string signature = Sign(payload, secret);
        return $"{Base64UrlEncode(Encoding.UTF8.GetBytes(payload))}{SeparatorChar}{signature}";
    }

    /// <summary>Prüft Signatur und Bindung an Anlass und Tisch.</summary>
    public static bool Validate(string token, Guid eventId, Guid tableId, string secret)
    {
        // Null, empty or whitespace tokens fail early without computing a signature.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // Exactly one dot is required; Base64Url output never contains a dot, so a valid token
        // always splits into two parts.
        var parts = token.Split(SeparatorChar);
        if (parts.Length != 2)
        {
            return false;
        }

        // Only the signature part is checked; the payload part of the token is never decoded, and
        // the binding comes from signing the expected eventId and tableId.
        string expectedSignature = Sign(BuildPayload(eventId, tableId), secret);
        // Constant-time comparison avoids leaking through timing how many leading characters
        // matched. FixedTimeEquals returns false at once for differing lengths.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(parts[1]),
            Encoding.UTF8.GetBytes(expectedSignature));
    }

    /// <summary>
    /// Allgemeines signiertes Token – dasselbe Schema wie <see cref="Create"/> und
    /// <see cref="Validate"/> (Base64Url(Payload) + "." + Base64Url(HMAC-SHA256(Payload))), aber mit
    /// einem frei wählbaren Bereich (<paramref name="scope"/>, z. B. <c>"event-pickup"</c>) und einer
    /// einzelnen ID statt des fest verdrahteten Anlass-und-Tisch-Paares.
    /// </summary>
    public static string CreateScoped(string scope, Guid id, string secret)
    {
        // Uses ":" where table tokens use "|", so a scoped payload and a table payload are never
        // the same string.
        string payload = $"{scope}:{id:N}";
        string signature = Sign(payload, secret);
        return $"{Base64UrlEncode(Encoding.UTF8.GetBytes(payload))}{SeparatorChar}{signature}";
    }

    /// <summary>Prüft Signatur und Bindung an Bereich und ID (siehe <see cref="CreateScoped"/>).</summary>
    public static bool ValidateScoped(string token, string scope, Guid id, string secret)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var parts = token.Split(SeparatorChar);
        if (parts.Length != 2)
        {
            return false;
        }

        // The scope string is signed as given, so a different scope value, even differing only in
        // case, fails validation.
        string expectedSignature = Sign($"{scope}:{id:N}", secret);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(parts[1]),
            Encoding.UTF8.GetBytes(expectedSignature));
    }

    private static string BuildPayload(Guid eventId, Guid tableId) => $"{eventId:N}|{tableId:N}";

    private static string Sign(string payload, string secret)
    {
        // The secret's UTF-8 bytes are the HMAC key.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Base64UrlEncode(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Base64Url per RFC 4648: '+' becomes '-', '/' becomes '_' and padding is dropped, so a
        // 32-byte hash gives 43 characters.
        return Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}
