/*
 * A record of one mail attempt and its outcome. TenantId may be null for mails that belong to no
 * club, and SentAt stays empty until the mail is sent.
 */
using EvteZo.Common.Enums;

namespace EvteZo.Dal.Entities;

/// <summary>Every mail the program tried to send, with its outcome.</summary>
public class MailLog
{
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string ToAddress { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public MailStatus Status { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Set to UTC when the object is created, not by the database.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? SentAt { get; set; }
}
