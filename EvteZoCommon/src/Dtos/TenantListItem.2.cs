/*
 * Positional record describing one tenant: id, name, slug, email, active flag.
 */
namespace EvteZo.Common.Dtos;

public record TenantListItem(Guid Id, string Name, string Slug, string InfoEmail, bool IsActive);
