/*
 * Builds and checks signed link tokens of the form "payload.signature", where both parts are
 * base64url. The payload is either the event and table ids or a "scope:id" pair. The signature is
 * an HMAC-SHA256 of that payload text under a secret. Validation does not decode the payload part.
 * Instead it recomputes the signature from the ids the caller expects and compares it with the
 * token's second part in constant time.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvteZo.Common.Security;

/// <summary>
/// Erzeugt und prüft den kryptografisch signierten Token, der im QR-Code-Link (Tisch)
/// steckt.
/// </summary>
public static class QrTokenHelper
{
    private const char SeparatorChar = '.';

    public static string Create(Guid eventId, Guid tableId, string secret)
    {
        var payload = BuildPayload(eventId, tableId);
        var signature = Sign(payload, secret);

        return $"{Base64UrlEncode(Encoding.UTF8.GetBytes(payload))}{SeparatorChar}{signature}";
    }

    /// <summary>Allgemeines Scope:ID-Signieren, z. B. für Stationslinks ("station:{guid}").</summary>
    public static string CreateScoped(string scope, Guid id, string secret)
    {
        // The id is written in the "N" format, which is 32 hex digits without hyphens. The signed
        // text is therefore, for example, "station:" followed by those digits.
        var payload = $"{scope}:{id:N}";
        return $"{Base64UrlEncode(Encoding.UTF8.GetBytes(payload))}{SeparatorChar}{Sign(payload, secret)}";
    }

    public static bool ValidateScoped(string? token, string scope, Guid id, string secret)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // A well-formed token splits into exactly two parts, because '.' never appears in
        // base64url output.
        var parts = token.Split(SeparatorChar);
        if (parts.Length != 2)
        {
            return false;
        }

        // Only parts[1] is used. The signature is rebuilt from the scope and id passed in, so a
        // token issued for another id or scope yields a different signature.
        var expected = Sign($"{scope}:{id:N}", secret);
        // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false when
        // the lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]), Encoding.UTF8.GetBytes(expected));
    }

    public static bool Validate(string? token, Guid eventId, Guid tableId, string secret)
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

        var payload = BuildPayload(eventId, tableId);
        var expected = Sign(payload, secret);

        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(parts[1]), Encoding.UTF8.GetBytes(expected));
    }

    private static string BuildPayload(Guid eventId, Guid tableId)
    {
        // Both ids are in "N" format joined by '|', so the event id comes first and the order
        // matters for the signature.
        return $"{eventId:N}|{tableId:N}";
    }

    private static string Sign(string payload, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Base64UrlEncode(hash);
    }

    private static string Base64UrlEncode(byte[] bytes)
    {
        // Converts standard base64 to its URL-safe form. A 32-byte HMAC encodes to 44 characters
        // with one '=' padding character; trimmed, it becomes 43.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
