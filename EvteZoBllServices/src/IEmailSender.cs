using EvteZo.Common;

namespace EvteZo.Bll;

/// <summary>An image sent inside the mail and referenced from the HTML as <c>cid:ContentId</c>.</summary>
public record EmailInlineImage(string ContentId, byte[] Data, string ContentType);

/// <summary>
/// Sends HTML mails through the club's own SMTP server or the platform's system server.
/// </summary>
public interface IEmailSender
{
    Task SendAsync(string to, string subject, string htmlBody);

    Task<ServiceResult> SendWithResultAsync(string to, string subject, string htmlBody);

    Task<ServiceResult> SendWithResultAsync(string to, string subject, string htmlBody, EmailInlineImage? inlineImage);

    /// <summary>Always through the system SMTP, whatever the club uses.</summary>
    Task<ServiceResult> SendSystemWithResultAsync(string to, string subject, string htmlBody);

    /// <summary>One mail through the system SMTP with every address of <paramref name="bcc"/> in Bcc.</summary>
    Task<ServiceResult> SendSystemBroadcastAsync(string to, IReadOnlyCollection<string> bcc, string subject, string htmlBody);
}
