namespace EvteZo.Bll.Security;

/// <summary>Encrypts SMTP passwords for storage and decrypts them when a mail is sent.</summary>
public interface ISmtpSecretProtector
{
    (string Cipher, byte[] Salt) Protect(string secret);

    /// <summary>The plain secret, or null when there is none or it cannot be decrypted.</summary>
    string? Unprotect(string? cipher, byte[]? salt);
}
