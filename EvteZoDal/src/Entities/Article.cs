/*
 * An item of a club's catalogue, placed in one Category. Its image is held separately in
 * ArticleImage, which keeps the bytes apart from the article row.
 */
namespace EvteZo.Dal.Entities;

public class Article : ITenantOwned
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid CategoryId { get; set; }
    public Category Category { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public bool AdultsOnly { get; set; }
    public bool HasImage { get; set; }
    /// <summary>Changes with every upload; Guid.Empty without image.</summary>
    public Guid ImageVersion { get; set; }
    /// <summary>
    /// One-to-one image, with the foreign key ArticleId held on ArticleImage.
    /// </summary>
    public ArticleImage? Image { get; set; }
}
