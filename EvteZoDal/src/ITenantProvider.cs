namespace EvteZo.Dal;

/// <summary>
/// The tenant (club) of the current request; null when there is none (anonymous pages before the
/// tenant is resolved, the platform admin not acting for a club).
/// </summary>
public interface ITenantProvider
{
    Guid? TenantId { get; }
}
