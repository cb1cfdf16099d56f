namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// With multitenancy every user is a tenant; otherwise the one tenant has no user id.
/// </summary>
public record Tenant(int? UserId);

public interface ITenantAccessor
{
    Tenant Tenant { get; }
}

public interface IMultitenancySettings
{
    bool Enabled { get; }
}
