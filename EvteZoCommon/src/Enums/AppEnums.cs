/*
 * Status enums for orders, order items, events and mail. Explicit numbers keep each member's
 * integer value fixed even if members are reordered.
 */
namespace EvteZo.Common.Enums;

public enum OrderStatus
{
    New = 0,
    InProgress = 1,
    Ready = 2,
    Delivered = 3,
    Cancelled = 4
}

public enum OrderItemStatus
{
    New = 0,
    InPreparation = 1,
    Ready = 2
}

public enum EventStatus
{
    Draft = 0,
    Open = 1,
    Closed = 2
}

public enum MailStatus
{
    Pending = 0,
    Sent = 1,
    Failed = 2
}
