using System.Security.Cryptography;
using EvteZo.Bll.Security;
using Microsoft.AspNetCore.DataProtection;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// Encrypts SMTP passwords with the installation's data protection key ring. Each password gets a
/// random salt that is part of the protector's purpose, so a cipher only opens with its own salt.
/// </summary>
public class DataProtectionSmtpSecretProtector(IDataProtectionProvider provider) : ISmtpSecretProtector
{
    private const string Purpose = "EvteZo.SmtpPassword";

    public (string Cipher, byte[] Salt) Protect(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Protector(salt).Protect(secret), salt);
    }

    public string? Unprotect(string? cipher, byte[]? salt)
    {
        if (string.IsNullOrEmpty(cipher) || salt is null) return null;
        try
        {
            return Protector(salt).Unprotect(cipher);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private IDataProtector Protector(byte[] salt) => provider.CreateProtector(Purpose, Convert.ToBase64String(salt));
}
