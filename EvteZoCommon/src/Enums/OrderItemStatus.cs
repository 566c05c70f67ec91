/*
 * Order item states numbered implicitly: New 0, InPreparation 1, Ready 2.
 */
namespace EvteZo.Common.Enums;

public enum OrderItemStatus
{
    New,
    InPreparation,
    Ready
}
