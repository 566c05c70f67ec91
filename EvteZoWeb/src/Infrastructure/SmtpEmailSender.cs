/*
 * Sends HTML e-mail through MailKit to an SMTP server chosen at send time, and logs each attempt
 * to the database. Every public entry point funnels into SendCoreAsync. It saves a Pending MailLog
 * row, calls DeliverAsync, then saves the row again as Sent or Failed and returns a ServiceResult
 * instead of throwing. DeliverAsync gets its server from ResolveSmtpAsync for tenant mail, or
 * straight from ResolveSystemSmtpAsync for system mail. A null result from either makes delivery
 * throw, and that error ends up in the log row.
 */
using EvteZo.Bll;
using EvteZo.Bll.Security;
using EvteZo.Common;
using EvteZo.Common.Enums;
using EvteZo.Dal;
using EvteZo.Dal.Entities;
using Microsoft.EntityFrameworkCore;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace EvteZo.Web.Infrastructure;

/// <summary>
/// E-mail sender with an admin-configurable SMTP target (tenant or system settings). Every attempt
/// is logged to <see cref="MailLog"/> in the database.
/// </summary>
public class SmtpEmailSender(
    ILogger<SmtpEmailSender> logger,
    ApplicationDbContext db,
    ITenantProvider tenantProvider,
    ISmtpSecretProtector smtpSecretProtector) : IEmailSender
{
    /// <summary>
    /// Only the ServiceResult is discarded here, so a failed delivery shows up in the log row and
    /// logger, not as an exception to the caller.
    /// </summary>
    public async Task SendAsync(string to, string subject, string htmlBody)
        => await SendWithResultAsync(to, subject, htmlBody);

    public Task<ServiceResult> SendWithResultAsync(string to, string subject, string htmlBody)
        => SendCoreAsync(to, subject, htmlBody, forceSystem: false);

    /// <summary>Sends with an image inside the mail, referenced from the HTML by its content id.</summary>
    public Task<ServiceResult> SendWithResultAsync(string to, string subject, string htmlBody, EmailInlineImage? inlineImage)
        => SendCoreAsync(to, subject, htmlBody, forceSystem: false, inlineImage: inlineImage);

    public Task<ServiceResult> SendSystemWithResultAsync(string to, string subject, string htmlBody)
        => SendCoreAsync(to, subject, htmlBody, forceSystem: true);

    /// <summary>
    /// All Bcc recipients share one message and one log row.
    /// </summary>
    public Task<ServiceResult> SendSystemBroadcastAsync(string to, IReadOnlyCollection<string> bcc, string subject, string htmlBody)
        => SendCoreAsync(to, subject, htmlBody, forceSystem: true, bcc: bcc);

    private async Task<ServiceResult> SendCoreAsync(string to, string subject, string htmlBody, bool forceSystem, IReadOnlyCollection<string>? bcc = null, EmailInlineImage? inlineImage = null)
    {
        // ToAddress is a summary: "a@x" with three Bcc addresses is stored as "a@x (+3 Bcc)", and
        // the Bcc addresses themselves are not stored.
        var entry = new MailLog { TenantId = tenantProvider.TenantId, ToAddress = bcc is { Count: > 0 } ? $"{to} (+{bcc.Count} Bcc)" : to, Subject = subject, Body = htmlBody, Status = MailStatus.Pending };
        db.MailLogs.Add(entry);
        // The Pending row is persisted before any network work, so an attempt is recorded even if
        // delivery never returns.
        await db.SaveChangesAsync();

        ServiceResult result;
        try
        {
            await DeliverAsync(to, subject, htmlBody, forceSystem, bcc, inlineImage);
            entry.Status = MailStatus.Sent;
            entry.SentAt = DateTime.UtcNow;
            result = ServiceResult.Success();
        }
        catch (Exception ex)
        {
            // Every exception from DeliverAsync lands here, including address parse errors and the
            // no-server case.
            entry.Status = MailStatus.Failed;
            entry.Error = ex.Message;
            logger.LogError(ex, "Failed to send e-mail to {To}: {Subject}", to, subject);
            result = ServiceResult.Fail([ex.Message]);
        }
        // Persists the status change made in either branch; exceptions from this save or the first
        // one are not caught.
        await db.SaveChangesAsync();
        return result;
    }

    private async Task DeliverAsync(string to, string subject, string htmlBody, bool forceSystem, IReadOnlyCollection<string>? bcc = null, EmailInlineImage? inlineImage = null)
    {
        // System mail ignores tenant settings entirely.
        var smtp = forceSystem ? await ResolveSystemSmtpAsync() : await ResolveSmtpAsync();
        if (smtp is null)
        {
            logger.LogWarning("No SMTP configured — e-mail to {To} not sent. Subject: {Subject}\n{Body}", to, subject, htmlBody);
            throw new InvalidOperationException("Kein E-Mail-Server eingerichtet.");
        }

        var message = new MimeMessage();
        // A blank FromName falls back to showing the sender address as the display name.
        message.From.Add(new MailboxAddress(string.IsNullOrWhiteSpace(smtp.FromName) ? smtp.FromEmail : smtp.FromName, smtp.FromEmail));
        message.To.Add(MailboxAddress.Parse(to));
        if (bcc is not null)
            foreach (var address in bcc)
                message.Bcc.Add(MailboxAddress.Parse(address));

        message.Subject = subject;
        var body = new BodyBuilder { HtmlBody = htmlBody };
        if (inlineImage is not null)
            body.LinkedResources.Add(inlineImage.ContentId, inlineImage.Data, ContentType.Parse(inlineImage.ContentType)).ContentId = inlineImage.ContentId;
        message.Body = body.ToMessageBody();

        using (var client = new SmtpClient())
        {
            // Milliseconds, so 30 seconds per operation.
            client.Timeout = 30_000;
            // With UseSsl off the connection stays plaintext; Auto lets MailKit choose implicit
            // TLS or STARTTLS from the port and server.
            var socketOptions = smtp.UseSsl ? SecureSocketOptions.Auto : SecureSocketOptions.None;
            await client.ConnectAsync(smtp.Host, smtp.Port, socketOptions);
            // Authentication runs only when a user name is set; a null decrypted password becomes
            // an empty string.
            if (!string.IsNullOrWhiteSpace(smtp.User))
            {
                // Secrets are stored encrypted and only decrypted here at use.
                var password = smtpSecretProtector.Unprotect(smtp.PasswordCipher, smtp.PasswordSalt) ?? string.Empty;
                await client.AuthenticateAsync(smtp.User, password);
            }
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }

        logger.LogInformation("Sent e-mail to {To} via {Source} SMTP: {Subject}", to, smtp.Source, subject);
    }

    private async Task<EffectiveSmtp?> ResolveSmtpAsync()
    {
        var tenantId = tenantProvider.TenantId;
        if (tenantId is not null)
        {
            var row = await db.Tenants.AsNoTracking().Where(x => x.Id == tenantId)
                .Select(x => new { x.UseSystemSmtp, x.SmtpHost, x.SmtpPort, x.SmtpUser, x.SmtpPassword, x.SmtpPasswordSalt, x.SmtpFromEmail, x.SmtpFromName, x.SmtpUseSsl })
                .FirstOrDefaultAsync();
            // A tenant with its own but incomplete settings gets null here, with no fallback to
            // the system server; only a missing tenant row, a null tenant id or UseSystemSmtp
            // reaches the system settings.
            if (row is not null && !row.UseSystemSmtp)
                return IsConfigured(row.SmtpHost, row.SmtpFromEmail, row.SmtpPort)
                    ? new EffectiveSmtp(row.SmtpHost, row.SmtpPort, row.SmtpUser, row.SmtpPassword, row.SmtpPasswordSalt, row.SmtpFromEmail, row.SmtpFromName, row.SmtpUseSsl, "tenant")
                    : null;
        }
        return await ResolveSystemSmtpAsync();
    }

    private async Task<EffectiveSmtp?> ResolveSystemSmtpAsync()
    {
        // Reads the first settings row without ordering, so one row is expected.
        var system = await db.SystemSmtpSettings.AsNoTracking().FirstOrDefaultAsync();
        return system is not null && IsConfigured(system.Host, system.FromEmail, system.Port)
            ? new EffectiveSmtp(system.Host, system.Port, system.User, system.Password, system.PasswordSalt, system.FromEmail, system.FromName, system.UseSsl, "system")
            : null;
    }

    /// <summary>
    /// User and password are optional; host, sender address and a positive port are required.
    /// </summary>
    private static bool IsConfigured(string host, string fromEmail, int port) => !string.IsNullOrWhiteSpace(host) && !string.IsNullOrWhiteSpace(fromEmail) && port > 0;

    /// <summary>Resolved, effective SMTP target — internal only.</summary>
    private sealed record EffectiveSmtp(string Host, int Port, string User, string PasswordCipher, byte[]? PasswordSalt, string FromEmail, string FromName, bool UseSsl, string Source);
}
