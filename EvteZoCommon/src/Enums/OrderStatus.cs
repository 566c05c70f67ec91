/*
 * Order states numbered implicitly, running from New as 0 to Cancelled as 4.
 */
namespace EvteZo.Common.Enums;

public enum OrderStatus
{
    New,
    InProgress,
    Ready,
    Delivered,
    Cancelled
}
