/*
 * Immutable record for one tenant list row; nullable members may be empty.
 */
namespace EvteZo.Common.Dtos;

public record TenantListItem(
    Guid Id,
    string Name,
    string Slug,
    string? InfoEmail,
    bool IsActive,
    int EventCount,
    DateOnly? LatestEventDate,
    DateTime? LastLoginAt);
