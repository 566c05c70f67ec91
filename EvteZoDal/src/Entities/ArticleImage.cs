/*
 * Stored bytes and MIME type of one article's image, owned by a tenant.
 */
namespace EvteZo.Dal.Entities;

public class ArticleImage : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ArticleId { get; set; }
    public byte[] Data { get; set; } = [];
    public string ContentType { get; set; } = string.Empty;
}
