/*
 * String constants naming two access scopes: station and delivery.
 */
namespace EvteZo.Common.Constants;

public static class AccessScopes
{
    public const string Station = "station";
    public const string Delivery = "delivery";
}
