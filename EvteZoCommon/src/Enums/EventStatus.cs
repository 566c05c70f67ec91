/*
 * Event states without explicit values, so Draft is 0, Open 1, Closed 2.
 */
namespace EvteZo.Common.Enums;

public enum EventStatus
{
    Draft,
    Open,
    Closed
}
