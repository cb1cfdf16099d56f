using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Multitenancy;

public static class MultitenancySettingsExtensions
{
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("multitenancy.enabled");
}

/// <summary>
/// Multitenancy is on when the global settings say so.
/// </summary>
public class MultitenancySettings(GlobalAppSettings appSettings) : IMultitenancySettings
{
    public bool Enabled => appSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();
}

/// <summary>
/// With multitenancy on, the tenant is the user of the ambient context; otherwise the one tenant.
/// </summary>
public class TenantAccessor(IMultitenancySettings multitenancySettings) : ITenantAccessor
{
    public Tenant Tenant => new(multitenancySettings.Enabled ? UserContext.Current?.UserId : null);
}
