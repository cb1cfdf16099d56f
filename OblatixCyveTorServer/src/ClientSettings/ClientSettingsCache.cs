using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings;

/// <summary>
/// The client settings that apply to a user, read through the settings cache.
/// </summary>
public interface IClientSettingsCache
{
    ClientSettingsCacheContent Get(int userId);
}

/// <summary>
/// <see cref="Content" /> is the client settings JSON, "null" when none are set.
/// </summary>
public record ClientSettingsCacheContent(string Content);

public class ClientSettingsCache(GlobalAppSettings globalAppSettings) : IClientSettingsCache
{
    public ClientSettingsCacheContent Get(int userId) => new(globalAppSettings.GetSnapshot(userId, false).GetClientSettings().Global ?? "null");
}
