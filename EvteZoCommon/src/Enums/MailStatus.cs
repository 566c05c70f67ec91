/*
 * Mail states numbered implicitly from zero: Pending 0, Sent 1, Failed 2.
 */
namespace EvteZo.Common.Enums;

public enum MailStatus
{
    Pending,
    Sent,
    Failed
}
