/*
 * One selectable payment method: its id, its name and whether it is inactive.
 */
namespace EvteZo.Web.Areas.Admin.Models;

public class PaymentMethodChoice
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsInactive { get; set; }
}
