/*
 * A club's logo bytes and MIME type, with one row per tenant.
 */
namespace EvteZo.Dal.Entities;

public class TenantLogo
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public byte[] Data { get; set; } = [];
    public string ContentType { get; set; } = string.Empty;
}
